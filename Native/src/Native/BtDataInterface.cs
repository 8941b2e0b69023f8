using System;
using System.Runtime.InteropServices;

using Evritra.Modern.Portable.Battery;

namespace Native
{
    public partial class BtDataInterface : InterfaceStrategy, IDisposable
    {
        private unsafe CPwrMgrCtrl* mPowerManager;

        public unsafe BtDataInterface()
        {
            // Allocates 728 bytes of native memory for the controller; the size passed to delete
            // must match this allocation.
            IntPtr memory = new IntPtr(DotNetRuntime.@new(728u));
            CPwrMgrCtrl* powerManager;
            bool constructed = false;
            try
            {
                // A null allocation leaves the pointer null, and that null is still stored and
                // passed to InitializePowerManager below.
                if (memory.ToPointer() != null)
                {
                    powerManager = DotNetRuntime.ConstructPowerManager((CPwrMgrCtrl*)memory.ToPointer());
                    constructed = true;
                }
                else
                {
                    powerManager = null;
                    constructed = true;
                }
            }
            finally
            {
                // constructed is only false when construction threw, so the raw block is freed here
                // instead of leaking; after a successful construction the controller owns it.
                if (!constructed)
                {
                    DotNetRuntime.@delete(memory.ToPointer(), 728u);
                }
            }
            this.mPowerManager = powerManager;
            DotNetRuntime.InitializePowerManager(powerManager);
        }

        /// <summary>
        /// The status, extended status and firmware queries return null here, so callers must
        /// handle null.
        /// </summary>
        public virtual SmartBatteryStatus QueryBatteryStatus(int slotNumber)
        {
            return null;
        }

        public virtual SmartBatteryStatusEx QueryBatteryStatusEx(int slotNumber)
        {
            return null;
        }

        public virtual FirmwareVersion QueryFirmwareVersion(int slotNumber)
        {
            return null;
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// The facade that holds this never disposes it, so the controller is released here once
        /// the facade is let go.
        /// </summary>
        ~BtDataInterface()
        {
            ReleasePowerManager();
        }

        /// <summary>
        /// Native release runs at once on the explicit Dispose path, and otherwise in the finalizer.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleasePowerManager();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

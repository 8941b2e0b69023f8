/*
 * Exposes battery queries and charge-threshold setting by forwarding each call to a strategy
 * object, which the constructor always sets to a new BtDataInterface. The firmware version is not
 * forwarded and is always an empty string.
 */
using System.Runtime.InteropServices;

using Evritra.Modern.Portable.Battery;

namespace Native
{
    public class BatteryInterface
    {
        private InterfaceStrategy mBatteryInterface;

        public BatteryInterface()
        {
            mBatteryInterface = new BtDataInterface();
        }

        public Battery QueryBattery(int slotNumber)
        {
            return mBatteryInterface.QueryBattery(slotNumber);
        }

        public string QueryFirmwareVersion()
        {
            return string.Empty;
        }

        /// <summary>
        /// U1 marshals the result as a one-byte boolean for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool QueryGaugeResetCapability(int slotNumber)
        {
            return mBatteryInterface.QueryBatteryGaugeResetCapability(slotNumber);
        }

        public ChargeThreshold QueryChargeThreshold(int slotNumber)
        {
            return mBatteryInterface.QueryChargeThreshold(slotNumber);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetChargeThreshold(ChargeThreshold input)
        {
            return mBatteryInterface.SetChargeThreshold(input);
        }
    }
}

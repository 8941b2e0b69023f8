namespace Evritra.Modern.Plugins.IdeaBatteryPlugin
{
    using Evritra.Modern.Contracts.Battery.Common;
    using Evritra.Modern.Contracts.SystemInformation.BatteryInformation;
    using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;
    using Evritra.Modern.Plugins.Battery.Think;
    using Evritra.Modern.Plugins.Idea.Ideapad.EvritraVirtualPowerControllerEventMonitor;
    using Native;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Answers both battery contracts: information and status from the program's battery layer,
    /// turned into contract objects by the Think plug-in's converters; the charge mode from the
    /// energy driver, through the VPC event monitor's driver calls.
    /// </summary>
    internal class BatteryAgent : IBatteryInformation, IBatteryManagement
    {
        /// <summary>The setting that carries the charge mode (the driver's battery mode value).</summary>
        public const string BatteryChargeModeKey = "BatteryChargeMode";

        private const int START_BATT_NO = 1;
        private const int MAX_BATT_NO = 2;

        private static readonly BatteryAgent g_batteryAgent = new BatteryAgent();

        private readonly BatteryInterface _batteryInterface = new BatteryInterface();

        public static BatteryAgent GetInstance()
        {
            return g_batteryAgent;
        }

        public CapabilityResponse GetBatteryInformationCapability()
        {
            CapabilityResponse capabilityList = new CapabilityResponse();
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryInformation", Value = true.ToString() });
            return capabilityList;
        }

        public BatteryInformationResponse GetBatteryInformation()
        {
            BatteryInformationResponse response = new BatteryInformationResponse();
            for (int i = START_BATT_NO; i <= MAX_BATT_NO; i++)
            {
                Evritra.Modern.Portable.Battery.Battery battery = _batteryInterface.QueryBattery(i);
                if (battery.IsInstalled)
                    response.BatteryList.Add(ContractConverter.ToBatteryInformation(battery));
            }
            return response;
        }

        /// <summary>
        /// Battery status is always there; the charge mode only when the driver answers a read.
        /// </summary>
        public CapabilityResponse GetBatteryManagementCapability()
        {
            bool isChargeModeCapable = true;
            try
            {
                ReadBatteryMode();
            }
            catch (InvalidOperationException)
            {
                isChargeModeCapable = false;
            }

            CapabilityResponse capabilityList = new CapabilityResponse();
            capabilityList.CapabilityList.Add(new Capability() { Key = "BatteryStatus", Value = true.ToString() });
            capabilityList.CapabilityList.Add(new Capability() { Key = BatteryChargeModeKey, Value = isChargeModeCapable.ToString() });
            return capabilityList;
        }

        public BatteryMgmtResponse GetBatteryStatus()
        {
            BatteryMgmtResponse response = new BatteryMgmtResponse();
            for (int i = START_BATT_NO; i <= MAX_BATT_NO; i++)
            {
                Evritra.Modern.Portable.Battery.Battery battery = _batteryInterface.QueryBattery(i);
                if (battery.IsInstalled)
                    response.BatteryStatusList.Add(ContractConverter.ToBatteryStatus(battery));
            }
            return response;
        }

        public BatteryMgmtResponse GetBatteryChargeMode()
        {
            BatteryMgmtResponse response = new BatteryMgmtResponse();
            response.SettingList.Add(new Setting(BatteryChargeModeKey, ReadBatteryMode().ToString()));
            return response;
        }

        /// <summary>
        /// Writes the mode of each BatteryChargeMode setting in the request; a value that is not a
        /// number throws FormatException.
        /// </summary>
        public void SetBatteryChargeMode(BatteryMgmtRequest request)
        {
            foreach (Setting setting in request.SettingList)
            {
                if (setting.Key == BatteryChargeModeKey)
                {
                    uint mode = uint.Parse(setting.Value);
                    CallEnergyDriver(new SelnotraVpcEventMonitor.INFO_DATA() { InfoType = SelnotraVpcEventMonitor.E_InfoType.e_SetInfo_BatteryMode, DataCount = 1, Data = new uint[] { mode } }, null);
                }
            }
        }

        private uint ReadBatteryMode()
        {
            return (uint)CallEnergyDriver((uint)SelnotraVpcEventMonitor.E_InfoType.e_Info_BatteryMode, 0u);
        }

        /// <summary>
        /// Opens the energy driver, sends one IOCTL_ENERGYDRV_INFO and closes it again. A driver
        /// that cannot be opened or refuses the request throws InvalidOperationException.
        /// </summary>
        private static object CallEnergyDriver(object input, object output)
        {
            IntPtr handle = SelnotraVpcEventMonitor.CreateFile(SelnotraVpcEventMonitor.g_acpiVpcDriverName, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
            try
            {
                if (!SelnotraVpcEventMonitor.Instance().DoDeviceIoControl(handle, (uint)SelnotraVpcEventMonitor.EIOContrlCode.IOCTL_ENERGYDRV_INFO, input, ref output))
                    throw new InvalidOperationException(string.Format("The energy driver did not take the battery mode request, error {0}.", Marshal.GetLastWin32Error()));
                return output;
            }
            finally
            {
                if (handle.ToInt32() != -1)
                    SelnotraVpcEventMonitor.CloseHandle(handle);
            }
        }
    }
}

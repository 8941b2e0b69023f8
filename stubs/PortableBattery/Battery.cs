// Stand-in for the product maker's portable battery library (Evritra.Modern.Portable.Battery): a
// battery slot's readings as the battery layer hands them to the plug-ins. Where the battery layer
// (Native) and the plug-ins name one enum member differently, the enum holds both names for one value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evritra.Modern.Portable.Battery
{
    /// <summary>Charge status; -2 unknown, 0 discharging, 1 charging, 2 idle (full).</summary>
    public enum ChargeStatus
    {
        CHARGE_STATUS_UNKNOWN = -2,
        Unknown = CHARGE_STATUS_UNKNOWN,
        Discharging = 0,
        Charging = 1,
        Idle = 2
    }

    public enum HealthStatus
    {
        Unknown = -1,
        Good = 0,
        BATTERY_STATUS_GOOD = Good,
        Prefailed = 1,
        HEALTH_STATUS_DEPLETED = Prefailed,
        InUse = 2,
        BATTERY_STATUS_OVERCHARGED = 3,
        BATTERY_STATUS_DEAD = 4
    }

    public enum DeviceChemistry
    {
        Unknown = 0,
        LithiumIon = 1,
        DESIGN_INFO_CHEMISTRY_LION = LithiumIon,
        NiCd = 2,
        LeadAcid = 3,
        DESIGN_INFO_CHEMISTRY_PBACID = LeadAcid,
        NiMh = 4,
        DESIGN_INFO_CHEMISTRY_NILIMH = NiMh,
        NiZn = 5,
        DESIGN_INFO_CHEMISTRY_NILION = 6,
        DESIGN_INFO_CHEMISTRY_LIPOLY = 7
    }

    /// <summary>The extended AC source: 1 is the USB adapter connected.</summary>
    public enum ACSourceInfo
    {
        NotConnect = 0,
        Connected = 1,
        AC_USB_ADAPTOR = Connected
    }

    public enum ControllerType
    {
        None,
        Primary,
        Secondary,
        Mutiple
    }

    /// <summary>Condition flags, one bit each as the firmware reports them.</summary>
    public enum BatteryCondition
    {
        BATTERY_DATA_INVALID = 0x1,
        BATTERY_OVER_TEMP = 0x2,
        BATTERY_CHARGE_SUSPEND = 0x4,
        BATTERY_DEAD = 0x8,
        BATTERY_IN_RECONDITIONING = 0x10,
        BATTERY_SYSINFO_CHG = 0x20,
        BATTERY_CHARGABLE = 0x40,
        BATTERY_NON_PMWRELATED = 0x80,
        INVALID = 0x100,
        CHARGER_PROHIBITED = 0x200
    }

    /// <summary>One reading: its value and whether the battery reports it.</summary>
    public class SmartBatteryValue<T>
    {
        public T Value { get; set; }
        public bool IsCapable { get; set; }

        /// <summary>The value as text (a time in whole minutes), or null when not capable.</summary>
        public string GetValue()
        {
            if (!IsCapable)
            {
                return null;
            }
            object value = Value;
            if (value is TimeSpan)
            {
                return ((long)((TimeSpan)value).TotalMinutes).ToString(CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class Warranty
    {
        public int Months { get; set; }

        public DateTime GetWarrantyDate(DateTime firstUsedDate)
        {
            return firstUsedDate.AddMonths(Months);
        }
    }

    public class SmartBatteryStatus
    {
        public SmartBatteryValue<string> BarCodeNumber { get; set; } = new SmartBatteryValue<string>();
        public SmartBatteryValue<ChargeStatus> ChargeStatus { get; set; } = new SmartBatteryValue<ChargeStatus>();
        public SmartBatteryValue<List<BatteryCondition>> Condition { get; set; } = new SmartBatteryValue<List<BatteryCondition>>();
        public SmartBatteryValue<int> Current { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> CycleCount { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<DateTime> FirstUsedDate { get; set; } = new SmartBatteryValue<DateTime>();
        public SmartBatteryValue<DateTime> ManufactureDate { get; set; } = new SmartBatteryValue<DateTime>();
        public SmartBatteryValue<int> FullChargeCapacity { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> RemainingCapacity { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> RemainingPercentage { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> DesignCapacity { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> Voltage { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> DesignVoltage { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> Temperature { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<int> AcAdapterWattage { get; set; } = new SmartBatteryValue<int>();
        public SmartBatteryValue<TimeSpan> RemainingTime { get; set; } = new SmartBatteryValue<TimeSpan>();
        public SmartBatteryValue<TimeSpan> ChargeCompletionTime { get; set; } = new SmartBatteryValue<TimeSpan>();
        public SmartBatteryValue<string> DeviceName { get; set; } = new SmartBatteryValue<string>();
        public SmartBatteryValue<string> ManufacturerName { get; set; } = new SmartBatteryValue<string>();
        public SmartBatteryValue<string> SerialNumber { get; set; } = new SmartBatteryValue<string>();
        public SmartBatteryValue<Warranty> WarrantyInfo { get; set; } = new SmartBatteryValue<Warranty>();
        public SmartBatteryValue<DeviceChemistry> DeviceChemistry { get; set; } = new SmartBatteryValue<DeviceChemistry>();
        public SmartBatteryValue<HealthStatus> HealthStatus { get; set; } = new SmartBatteryValue<HealthStatus>();
        public SmartBatteryValue<bool> IsAcAttached { get; set; } = new SmartBatteryValue<bool>();

        /// <summary>The condition flags joined into the firmware's bit field (0 for none).</summary>
        public static int ToConditionInteger(IEnumerable<BatteryCondition> conditions)
        {
            return conditions == null ? 0 : conditions.Aggregate(0, (bits, condition) => bits | (int)condition);
        }
    }

    public class SmartBatteryStatusEx
    {
        public SmartBatteryValue<bool> IsNonReplaceableBattery { get; set; } = new SmartBatteryValue<bool>();
        public SmartBatteryValue<bool> IsWarrantyValid { get; set; } = new SmartBatteryValue<bool>();
        public SmartBatteryValue<ACSourceInfo> ACSourceInfo { get; set; } = new SmartBatteryValue<ACSourceInfo>();
    }

    public class FirmwareVersion
    {
        public string Version { get; set; }
    }

    public class Battery
    {
        public int BatteryNumber { get; set; }
        public bool IsInstalled { get; set; }
        public SmartBatteryStatus SmartBatteryStatus { get; set; } = new SmartBatteryStatus();
        public SmartBatteryStatusEx SmartBatteryStatusEx { get; set; } = new SmartBatteryStatusEx();
        public FirmwareVersion FirmwareVersion { get; set; } = new FirmwareVersion();
    }

    public class ChargeThreshold
    {
        public int SlotNumber { get; set; }
        public bool IsCapable { get; set; }
        public bool IsEnabled { get; set; }
        public int StartValue { get; set; }
        public int StopValue { get; set; }
    }
}

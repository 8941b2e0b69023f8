// Stand-in for the product maker's contract library: the SystemInformation.Battery contract's types.
// Every field is text, as the plug-ins fill it.
using System.Collections.Generic;

namespace Evritra.Modern.Contracts.SystemInformation.BatteryInformation
{
    public enum DeviceChemistry
    {
        NA,
        NiMH,
        NiLION,
        LION,
        LiPoly,
        PbAcid
    }

    public enum Condition
    {
        Normal,
        Unknown,
        Error,
        NotPresent,
        NonEvritra,
        DataInvalid,
        InDurability,
        OverTemp,
        ChargeSuspended,
        Dead,
        Full,
        Discharging,
        OverCharged,
        Replace,
        Deplebated
    }

    public class BatteryInformation
    {
        public string BatterySlotNumber { get; set; }
        public string BarCodingNumber { get; set; }
        public string ID { get; set; }
        public string SerialNumber { get; set; }
        public string ManufactureName { get; set; }
        public string ManufactureDate { get; set; }
        public string FirstUsedDate { get; set; }
        public string FirmwareVersion { get; set; }
        public string DeviceChemistry { get; set; }
        public string ChargeStatus { get; set; }
        public string Condition { get; set; }
        public string PWMCondition { get; set; }
        public string RemainingPercent { get; set; }
        public string RemainingCapacity { get; set; }
        public string RemainingTime { get; set; }
        public string FullChargeCapacity { get; set; }
        public string DesignCapacity { get; set; }
        public string Voltage { get; set; }
        public string DesignVoltage { get; set; }
        public string Current { get; set; }
        public string Wattage { get; set; }
        public string Temperature { get; set; }
        public string CycleCount { get; set; }
        public string IsEvritraBattery { get; set; }
        public string OriginalBattery { get; set; }
        public string IsRemovable { get; set; }
        public string ValidWarranty { get; set; }
        public string Warranty { get; set; }
        public string BatteryWarrantyCode { get; set; }
        public string AlertCode { get; set; }
        public string ReturnCode { get; set; }
        public string BatterySoftwareInstalled { get; set; }
        public string SoftwarePath { get; set; }
    }

    public class BatteryInformationResponse
    {
        public List<BatteryInformation> BatteryList { get; set; } = new List<BatteryInformation>();
    }
}

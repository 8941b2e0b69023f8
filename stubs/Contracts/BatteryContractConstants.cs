// Stand-in for the product maker's contract library: the names of the battery information and
// battery management contracts, their commands, version and response data types (as the Think
// battery plug-in registers and answers them).
namespace Evritra.Modern.Contracts.BatteryInformation
{
    public static class ContractConstants
    {
        public static class Get
        {
            public const string ContractName = "SystemInformation.Battery";
            public const string ContractVersion = "1.0.0.0";
            public const string CommandNameGetCapability = "Get-Capability";
            public const string CommandNameGetBatteryInformation = "Get-BatteryInformation";
            public const string DataTypeCapabilityResponse = "Evritra.Modern.Contracts.Battery.Common.CapabilityResponse";
            public const string DataTypeBatteryInformationResponse = "Evritra.Modern.Contracts.SystemInformation.BatteryInformation.BatteryInformationResponse";
        }
    }
}

namespace Evritra.Modern.Contracts.BatteryManagement
{
    public static class ContractConstants
    {
        public static class Get
        {
            public const string ContractName = "SystemManagement.BatteryMgmt";
            public const string ContractVersion = "1.0.0.0";
            public const string CommandNameGetCapability = "Get-Capability";
            public const string CommandNameGetBatteryStatus = "Get-BatteryStatus";
            public const string CommandNameGetBatteryChargeMode = "Get-BatteryChargeMode";
            public const string CommandNameGetBatteryChargeModeOnSystemChange = "Get-BatteryChargeModeOnSystemChange";
            public const string CommandNameSetBatteryChargeMode = "Set-BatteryChargeMode";
            public const string DataTypeCapabilityResponse = "Evritra.Modern.Contracts.Battery.Common.CapabilityResponse";
            public const string DataTypeBatteryMgmtResponse = "Evritra.Modern.Contracts.SystemManagement.BatteryManagement.BatteryMgmtResponse";
        }
    }
}

namespace Evritra.Modern.Plugins.IdeaBatteryPlugin
{
    using Evritra.Modern.Contracts.Battery.Common;
    using Evritra.Modern.Contracts.SystemInformation.BatteryInformation;

    /// <summary>
    /// The battery information contract's answers, as RequestResponder serializes them.
    /// </summary>
    internal interface IBatteryInformation
    {
        CapabilityResponse GetBatteryInformationCapability();
        BatteryInformationResponse GetBatteryInformation();
    }
}

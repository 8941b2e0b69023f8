namespace Evritra.Modern.Plugins.IdeaBatteryPlugin
{
    using Evritra.Modern.Contracts.Battery.Common;
    using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;

    /// <summary>
    /// The battery management contract's answers and the charge mode write, as RequestResponder
    /// calls them.
    /// </summary>
    internal interface IBatteryManagement
    {
        CapabilityResponse GetBatteryManagementCapability();
        BatteryMgmtResponse GetBatteryStatus();
        BatteryMgmtResponse GetBatteryChargeMode();
        void SetBatteryChargeMode(BatteryMgmtRequest request);
    }
}

/*
 * Declares the contract for asking the VPC event monitor to add or remove a named wait handle
 * under one event category, or to signal every handle in a category, with each call reporting a
 * SelnotraVpcEventRegistryResult.
 */
namespace Evritra.Modern.Plugins.Idea.Ideapad.EvritraVirtualPowerControllerEventMonitor
{
    public enum SelnotraVpcEventRegistryResult
    {
        Success,
        MonitorNotStart,
        EventAlreadyRegistered,
        EventNotRegistered,
        Unknown,
    }

    public enum SelnotraVpcEventMonitorType
    {
        TouchpadStatus = 0,
        KeyboardBacklightStatus,
        KeyboardFnLockStatus,
        BatteryInformation,
        AlwaysOnUsbStatus,
        BatteryChargingMode,

        /// <summary>
        /// Not a category: its value equals the number of entries above it (6), and the monitor
        /// uses it to size its per-category lists and to bound the category index.
        /// </summary>
        TotalCount,
    }

    enum OperationType
    {
        Register = 1,
        UnRegister = 0,
        Notify = 2,
    }

    public interface ISelnotraVpcEventMonitor
    {
        SelnotraVpcEventRegistryResult RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType eventType, string ewhName);
        SelnotraVpcEventRegistryResult UnregisterSelnotraVpcEvent(SelnotraVpcEventMonitorType eventType, string ewhName);
        SelnotraVpcEventRegistryResult NotifySelnotraEvent(SelnotraVpcEventMonitorType eventType);
    }
}

/*
 * Exposes the battery plugin to its host. The constructor turns on logging and fills a
 * CommandMapper with contract and command name pairs, each bound to a RequestResponder method,
 * then hands that mapper to a PluginEntryWrapper. Both host entry points log their raw input
 * string, pass it unchanged to the wrapper, log the wrapper's string result and return it.
 */
namespace Evritra.Modern.Plugins.IdeaBatteryPlugin
{
    using Evritra.Modern.Contracts.BatteryInformation;
    using Evritra.Modern.ImController.PluginUtilities;
    using Evritra.Modern.Utilities.Services.Logging;

    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        public PluginEntry()
        {
            // Logging is switched on and set up before any other work, at Info severity, which is
            // the same severity the entry points below log with.
            Logger.IsLoggingEnabled = true;
            Logger.Setup(Logger.LogSeverity.Info, "Plugins.IdeaBatteryPlugin");

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            // The wrapper receives the mapper before any handler is registered, and the
            // registrations below go into that same mapper object.
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            // request-command mappings
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName, ContractConstants.Get.CommandNameGetCapability, _requestResponder.BatteryInformationGetCapabilityAsync);
            _commandMapper.RegisterRequestCommandHandler(ContractConstants.Get.ContractName, ContractConstants.Get.CommandNameGetBatteryInformation, _requestResponder.GetBatteryInformationAsync);
            _commandMapper.RegisterRequestCommandHandler(Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractName, Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.CommandNameGetCapability, _requestResponder.BatteryManagementGetCapabilityAsync);
            _commandMapper.RegisterRequestCommandHandler(Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractName, Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.CommandNameGetBatteryStatus, _requestResponder.GetBatteryStatusAsync);
            _commandMapper.RegisterRequestCommandHandler(Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractName, Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.CommandNameGetBatteryChargeMode, _requestResponder.GetBatteryChargeModeAsync);
            // The charge-mode-on-system-change command is bound to the same handler as the plain
            // charge mode query. That handler branches only on whether the deserialized parameter
            // carries a ResponseDuration, not on the command name.
            _commandMapper.RegisterRequestCommandHandler(Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractName, Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.CommandNameGetBatteryChargeModeOnSystemChange, _requestResponder.GetBatteryChargeModeAsync);
            _commandMapper.RegisterRequestCommandHandler(Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.ContractName, Evritra.Modern.Contracts.BatteryManagement.ContractConstants.Get.CommandNameSetBatteryChargeMode, _requestResponder.SetBatteryChargeModeAsync);
        }

        /// <summary>
        /// Passes an event string to the wrapper and returns its reply. Both the full incoming
        /// string and the full result are logged at Info.
        /// </summary>
        public string HandleEvent(string eventReaction)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleEvent received event with parameter:\n{0}", eventReaction);

            var results = _pluginEntryWrapper.HandleEvent(eventReaction);

            Logger.Log(Logger.LogSeverity.Info, "HandleEvent return value::\n{0}", results);
            return results;
        }

        public string HandleAppRequest(string contractRequestXml, System.Func<string, bool> responseFunction, System.Threading.WaitHandle cancelEvent)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleAppRequest received app request with parameter:\n{0}", contractRequestXml);

            // The response callback and cancel handle are passed to the wrapper unchanged, and
            // this method adds only the logging around the call.
            var results = _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);

            Logger.Log(Logger.LogSeverity.Info, "HandleAppRequest return value::\n{0}", results);
            return results;
        }
    }
}

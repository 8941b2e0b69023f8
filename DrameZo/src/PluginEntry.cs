/*
 * Plugin entry point that turns on logging, wires one command to its handler, and passes every
 * request and event to a wrapper. The constructor registers
 * RequestResponder.CmdPluginGetYamahaIsEnabled under the contract name and command name, in the
 * same mapper the wrapper was built with. That registration is finished before any request can
 * arrive.
 */
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Services.Logging;
using DrameZo.Contracts;
using pluginsData = DrameZo.Contracts.pluginsData;
using System;
using System.Threading;

namespace DrameZo
{
    public class PluginEntry : IPlugin
    {
        private readonly RequestResponder _requestResponder;
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        public PluginEntry()
        {
            Evritra.Modern.Utilities.Services.Logging.Logger.IsLoggingEnabled = true;

            _requestResponder = new RequestResponder();
            _commandMapper = new CommandMapper();
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            _commandMapper.RegisterRequestCommandHandler(pluginsData.Contract.PluginContractName, pluginsData.Contract.CmdPluginGetYamahaIsEnabled,
                _requestResponder.CmdPluginGetYamahaIsEnabled);
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandleAppRequest called with request: {0}", contractRequestXml);

            // The request and response XML are both logged at Info level around the call.
            string response = _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
            Logger.Log(Logger.LogSeverity.Info, "HandleAppRequest called with response: {0}", response);
            return response;
        }

        public string HandleEvent(string eventXml)
        {
            // Events go straight to the wrapper with no logging.
            var eventResponse = _pluginEntryWrapper.HandleEvent(eventXml);
            return eventResponse;
        }


    }
}

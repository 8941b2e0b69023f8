// Stand-in for the plug-in SDK of the management service that loads the plug-ins (the product
// maker's library, not to be had here): the plug-in interface, the command mapper and the wrapper
// that routes a contract request to the handler registered for its contract and command.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;

namespace Evritra.Modern.ImController.PluginUtilities
{
    public interface IPlugin
    {
        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
        string HandleEvent(string eventXml);
    }

    public class CommandMapper
    {
        private readonly Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>> _handlers =
            new Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>>();

        public void RegisterRequestCommandHandler(string contractName, string commandName,
            Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler)
        {
            _handlers[contractName + "/" + commandName] = handler;
        }

        internal Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> Find(string contractName, string commandName)
        {
            Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler;
            _handlers.TryGetValue(contractName + "/" + commandName, out handler);
            return handler;
        }
    }

    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        /// <summary>
        /// Runs the registered handler until it completes; a set cancelEvent cancels its token.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            var request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
            var commandName = request.Command == null ? null : request.Command.Name;
            var handler = _commandMapper.Find(request.Name, commandName);
            if (handler == null)
            {
                return Serializer.Serialize(new BrokerResponseTask
                {
                    IsComplete = true,
                    PercentageComplete = 100,
                    ContractResponse = new ContractResponse
                    {
                        Response = new ResponseData
                        {
                            DataType = "Error",
                            Data = string.Format("No handler for contract '{0}' command '{1}'", request.Name, commandName)
                        }
                    }
                });
            }

            using (var cancellation = new CancellationTokenSource())
            {
                var registration = cancelEvent == null ? null
                    : ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
                try
                {
                    return Serializer.Serialize(handler(request, responseFunction, cancellation.Token).Result);
                }
                finally
                {
                    if (registration != null)
                        registration.Unregister(null);
                }
            }
        }

        /// <summary>
        /// No plug-in registers event handlers, so every event is answered with an empty response.
        /// </summary>
        public string HandleEvent(string eventXml)
        {
            Serializer.Deserialize<EventReaction>(eventXml);
            return Serializer.Serialize(new EventResponse());
        }
    }
}

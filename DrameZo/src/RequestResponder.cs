/*
 * Builds the reply to the enablement query. It reads the flag from the registry, serializes the
 * result object, and wraps it in a finished broker response tagged with the command name as its
 * data type.
 */
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using DrameZo.Contracts;
using DrameZo.Models;
using System;

using System.Threading;
using System.Threading.Tasks;

namespace DrameZo
{
    internal class RequestResponder
    {
        public async Task<BrokerResponseTask> CmdPluginGetYamahaIsEnabled(
            ContractRequest request,
            Func<string, bool> intermediateResponseFunction,
            CancellationToken cancellationToken)
        {
            // A new reader is created per request, so the product name is read from the registry
            // again on every call.
            var readRegistry = new Models.ReadRegistry();
            var strResponse = Serializer.Serialize(readRegistry.GetYamahaIsEnabled());

            var brokerResponseTask = new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,

                ContractResponse = new ContractResponse()
                {
                    ContractVersion = Contracts.pluginsData.Contract.PluginContractName,
                    Response = new ResponseData()
                    {
                        Data = strResponse,
                        DataType = Contracts.pluginsData.Contract.CmdPluginGetYamahaIsEnabled
                    }
                }
            };
            // All work runs synchronously before this point. Task.FromResult gives an
            // already-completed task, so the await does not yield.
            return await Task.FromResult(brokerResponseTask);
        }



    }
}

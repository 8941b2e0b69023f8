// Stand-in for the plug-in SDK's message types (the product maker's library): a contract request
// as the service sends it, and the response task a handler returns.
namespace Evritra.Modern.ImController.ImClient.Models
{
    public class ContractRequest
    {
        /// <summary>The contract's name, e.g. SystemManagement.Power.</summary>
        public string Name { get; set; }
        public Command Command { get; set; }
    }

    public class Command
    {
        public string Name { get; set; }
        /// <summary>The command's own request XML, if it takes one.</summary>
        public string Parameter { get; set; }
    }

    public class BrokerResponseTask
    {
        public bool IsComplete { get; set; }
        public int PercentageComplete { get; set; }
        public int KeepAliveMinutes { get; set; }
        public ContractResponse ContractResponse { get; set; }
    }

    public class ContractResponse
    {
        public string ContractVersion { get; set; }
        public ResponseData Response { get; set; }
    }

    public class ResponseData
    {
        public string DataType { get; set; }
        public string Data { get; set; }
    }

    public class EventReaction
    {
    }

    public class EventResponse
    {
    }
}

/*
 * Defines the contract name, version and command string used to route the enablement query, plus
 * the XML-serialized result type carrying one boolean flag.
 */
using System.Xml.Serialization;

namespace DrameZo.Contracts
{

    namespace pluginsData
    {
        public class Contract
        {
            public const string PluginContractName = "DrameZo";
            public const string PlugContractVersion = "1.0.0.0";

            public const string CmdPluginGetYamahaIsEnabled = "GetYamahaIsEnabled";
        }

        public class YamahaIsEnabled
        {
            [XmlElement("IsEnabled")]
            public bool IsEnabled { get; set; }

        }

    }
}

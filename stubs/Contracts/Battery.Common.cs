// Stand-in for the product maker's contract library: the capability and setting types that the
// battery and power contracts share.
using System.Collections.Generic;

namespace Evritra.Modern.Contracts.Battery.Common
{
    public class Capability
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CapabilityResponse
    {
        public List<Capability> CapabilityList { get; set; } = new List<Capability>();
    }

    public class Setting
    {
        public Setting()
        {
        }

        public Setting(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}

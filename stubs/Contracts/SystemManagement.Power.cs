// Stand-in for the product maker's contract library: the SystemManagement.Power contract's types.
using System.Collections.Generic;
using Evritra.Modern.Contracts.Battery.Common;

namespace Evritra.Modern.Contracts.SystemManagement.Power
{
    public class PowerSettingsRequest
    {
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }

    public class PowerSettingsResponse
    {
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }

    public enum IntelligentCoolingType
    {
        CoolQuiet,
        CoolQuietForTablets,
        Essential
    }
}

// Stand-in for the product maker's contract library: the SystemManagement.BatteryMgmt contract's
// request, response and value types.
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.Battery.Common;

namespace Evritra.Modern.Contracts.SystemManagement.BatteryManagement
{
    public enum ChargeStatus
    {
        Unknown,
        Error,
        Discharging,
        Charging,
        Full,
        PowerRetention
    }

    public enum BatteryHealth
    {
        Good,
        NonOptimal,
        OverCharged,
        Replace,
        NotPresent,
        Unknown
    }

    public enum BatteryResetState
    {
        PreConditionDischarging,
        PreConditionCharging,
        ResetDischarging,
        ResetCharging
    }

    public enum PowerAdapterType
    {
        OtherPowerAdapter,
        UsbPowerAdapter
    }

    public class BatteryMgmtRequest
    {
        public List<Setting> SettingList { get; set; } = new List<Setting>();

        /// <summary>How long a request on system change stays open; none for a one-shot answer.</summary>
        [XmlIgnore]
        public TimeSpan? ResponseDuration { get; set; }

        /// <summary>ResponseDuration in the XML, as an xs:duration (e.g. PT5S).</summary>
        [XmlElement("ResponseDuration")]
        public string ResponseDurationXml
        {
            get { return ResponseDuration.HasValue ? XmlConvert.ToString(ResponseDuration.Value) : null; }
            set { ResponseDuration = value == null ? (TimeSpan?)null : XmlConvert.ToTimeSpan(value); }
        }
    }

    public class BatteryStatus
    {
        public int Slot { get; set; }
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }

    public class BatteryResetStatus
    {
        public int Slot { get; set; }
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }

    public class BatteryChargeThreshold
    {
        public int Slot { get; set; }
        public bool IsEnabled { get; set; }
        public int StartValue { get; set; }
        public int StopValue { get; set; }

        /// <summary>
        /// Reads a setting's value "Slot,IsEnabled,StartValue,StopValue", e.g. "1,True,40,80"; null
        /// for an empty value, FormatException for one that doesn't parse.
        /// </summary>
        public static BatteryChargeThreshold FromString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            string[] parts = value.Split(',');
            if (parts.Length != 4)
            {
                throw new FormatException("expected Slot,IsEnabled,StartValue,StopValue: " + value);
            }
            return new BatteryChargeThreshold
            {
                Slot = int.Parse(parts[0].Trim()),
                IsEnabled = bool.Parse(parts[1].Trim()),
                StartValue = int.Parse(parts[2].Trim()),
                StopValue = int.Parse(parts[3].Trim())
            };
        }
    }

    public class BatteryMgmtResponse
    {
        public List<BatteryStatus> BatteryStatusList { get; set; } = new List<BatteryStatus>();
        public List<BatteryResetStatus> BatteryResetStatus { get; set; } = new List<BatteryResetStatus>();
        public List<BatteryChargeThreshold> ChargeThresholdList { get; set; } = new List<BatteryChargeThreshold>();
        public List<Setting> SettingList { get; set; } = new List<Setting>();
    }
}

/*
 * Tests the Power plugin through PluginEntry.HandleAppRequest. Send serializes a ContractRequest
 * for SystemManagement.Power, deserializes the reply as a BrokerResponseTask, and checks that its
 * DataType repeats the command. Machine writes "Name.number=value" lines to a temp file named by
 * EVRITRA_POWER_FIRMWARE, which the capabilities and settings are then seen to follow. SetTio
 * writes the TIO registry values that the Essential cooling type reads and writes. Capabilities
 * and Settings flatten the replies to "Key=Value" joined by spaces, so an Equal assert also checks
 * their order. The constructor snapshots TIO, and Dispose restores it along with the variable and
 * the temp files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Modern.Contracts.Battery.Common;
using Evritra.Modern.Contracts.SystemManagement.Power;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.Power;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Xunit;

namespace Tests.Power
{
    public class PowerTests : IDisposable
    {
        private const string Variable = "EVRITRA_POWER_FIRMWARE";
        private const string Tio = @"SYSTEM\CurrentControlSet\Services\IBMPMSVC\IC\TIO";
        /// <summary>
        /// Saved so Dispose can put the variable back, or remove it if it was unset.
        /// </summary>
        private readonly string _variable = Environment.GetEnvironmentVariable(Variable);
        private readonly List<string> _files = new List<string>();
        private readonly List<string> _missingKeys;
        private readonly Dictionary<string, object> _tioValues;

        public PowerTests()
        {
            // Afterwards TIO gets its values back, and the keys on its path missing now go if empty.
            var parts = Tio.Split('\\');
            // For a path A\B\C this builds the prefixes A, A\B and A\B\C and keeps those missing
            // now. Reversing puts the deepest first, so Dispose can delete children before their
            // parents.
            _missingKeys = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n)))
                .Where(key => Registry.LocalMachine.OpenSubKey(key) == null).Reverse().ToList();
            using (var tio = Registry.LocalMachine.OpenSubKey(Tio))
                _tioValues = tio?.GetValueNames().ToDictionary(name => name, name => tio.GetValue(name));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, _variable);
            _files.ForEach(File.Delete);
            // The false argument means no exception when TIO is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(Tio, false);
            if (_tioValues != null)
                using (var tio = Registry.LocalMachine.CreateSubKey(Tio))
                    foreach (var value in _tioValues)
                        tio.SetValue(value.Key, value.Value);
            // Only keys that were missing at the start and are now empty are deleted. Because the
            // deepest comes first, deleting a child can leave its parent empty in time for the
            // next step.
            foreach (var name in _missingKeys)
                using (var key = Registry.LocalMachine.OpenSubKey(name))
                    if (key != null && key.SubKeyCount + key.ValueCount == 0)
                        Registry.LocalMachine.DeleteSubKey(name);
        }

        /// <summary>Starts the firmware stand-in again from a new file holding these lines.</summary>
        private void Machine(params string[] lines)
        {
            // Each call makes a new temp file, which is kept in _files for Dispose to delete. With
            // no lines the file is empty, and every feature then reads false or 0.
            var file = Path.GetTempFileName();
            _files.Add(file);
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable(Variable, file);
        }

        private static void SetTio(string capability, string currentSetting)
        {
            // CreateSubKey opens TIO or creates it along with any missing parent keys, and both
            // values are written as strings.
            using (var tio = Registry.LocalMachine.CreateSubKey(Tio))
            {
                tio.SetValue("Capability", capability);
                tio.SetValue("CurrentSetting", currentSetting);
            }
        }

        private static string Send(string command, string parameter = null)
        {
            var request = Serializer.Serialize(new ContractRequest
            {
                Name = "SystemManagement.Power",
                Command = new Command { Name = command, Parameter = parameter }
            });
            // The check callback accepts every request, and the ManualResetEvent is never
            // signalled here.
            var answer = new PluginEntry().HandleAppRequest(request, _ => true, new ManualResetEvent(false));
            var response = Serializer.Deserialize<BrokerResponseTask>(answer).ContractResponse.Response;
            // A reply for a different command fails here, before its Data is used.
            Assert.Equal(command, response.DataType);
            return response.Data;
        }

        private static string Capabilities()
        {
            var list = Serializer.Deserialize<CapabilityResponse>(Send("Get-Capability")).CapabilityList;
            return string.Join(" ", list.Select(capability => capability.Key + "=" + capability.Value));
        }

        private static string Settings()
        {
            var list = Serializer.Deserialize<PowerSettingsResponse>(Send("Get-AllPowerSettings")).SettingList;
            return string.Join(" ", list.Select(setting => setting.Key + "=" + setting.Value));
        }

        private static void Set(params string[] keysAndValues)
        {
            var request = new PowerSettingsRequest();
            // Arguments are read two at a time, so they must come as key, value pairs.
            for (int i = 0; i < keysAndValues.Length; i += 2)
                request.SettingList.Add(new Setting(keysAndValues[i], keysAndValues[i + 1]));
            // A successful set answers with empty Data.
            Assert.Equal("", Send("Set-PowerSettings", Serializer.Serialize(request)));
        }

        [Fact]
        public void GetCapabilityReflectsTheFirmware()
        {
            // The three CoolQuietMode lines give IntelligentCooling and the CoolQuiet type, and
            // the ExtremeBatteryLife line gives BatteryStretch.
            Machine("CoolQuietMode.4=1", "CoolQuietMode.8=1", "CoolQuietMode.16=1", "ExtremeBatteryLife.4=1");

            Assert.Equal("ApsInformation=true IntelligentCooling=true IntelligentCoolingAutoMode=false DynamicCpuControl=false "
                + "BatteryStretch=true IntelligentCoolingType=CoolQuiet", Capabilities());
        }

        [Fact]
        public void GetAllPowerSettingsListsEveryFeatureInOrder()
        {
            Machine("30DayStandby.24=1", "CoolMode.32=2", "CoolQuietMode.28=1", "ACAdapterInformation.32=65", "DualFanStatus.24=1", "DynamicCpuControl.24=1");

            // Settings come out in a fixed order, whatever the order of the lines in the file. The
            // auto-mode value prints as True, unlike the lowercase booleans around it.
            Assert.Equal("30DayStandby=true EasyResume=false CoolMode=2 IsIntelligentCoolingEnabled=false "
                + "IsIntelligentCoolingAutoModeEnabled=True ACAdapterInformation=65 AirplanePowerMode=false AlwaysOnUSB=false "
                + "DualFanStatus=true DynamicCpuControl=true SmartHibernation=false", Settings());
        }

        [Fact]
        public void SetPowerSettingsChangesWhatTheNextGetReads()
        {
            Machine();

            // "TRUE" still sets EasyResume, so this value is accepted regardless of case.
            Set("EasyResume", "TRUE", "CoolMode", "3", "AirplanePowerMode", "true", "AlwaysOnUSB", "true", "DynamicCpuControl", "true",
                "SmartHibernation", "true", "30DayStandby", "true", "IsIntelligentCoolingEnabled", "true", "IsIntelligentCoolingAutoModeEnabled", "True");

            Assert.Equal("30DayStandby=true EasyResume=true CoolMode=3 IsIntelligentCoolingEnabled=true "
                + "IsIntelligentCoolingAutoModeEnabled=True ACAdapterInformation=0 AirplanePowerMode=true AlwaysOnUSB=true "
                + "DualFanStatus=false DynamicCpuControl=true SmartHibernation=true", Settings());
        }

        /// <summary>
        /// A value of "1" is not taken as a boolean and "-1" does not change CoolMode, while "Smart
        /// Hibernation" matches no key. In each case the old value stays, but EasyResume in the
        /// same request is still applied.
        /// </summary>
        [Theory]
        [InlineData("SmartHibernation", "1", "SmartHibernation=true")]
        [InlineData("CoolMode", "-1", "CoolMode=7")]
        [InlineData("Smart Hibernation", "false", "SmartHibernation=true")]
        public void SetLeavesAFeatureWhoseKeyIsMissingOrValueDoesNotConvert(string key, string value, string kept)
        {
            Machine("SmartHibernation.24=1", "CoolMode.32=7");

            Set(key, value, "EasyResume", "true");

            Assert.Contains(kept, Settings());
            Assert.Contains("EasyResume=true", Settings());
        }

        [Fact]
        public void SetPowerSettingsWhoseParameterIsNotARequestThrowsAndChangesNothing()
        {
            Machine();

            // The parameter is a bare Setting rather than a PowerSettingsRequest, so the request
            // throws, and the later read shows nothing changed.
            Assert.Throws<InvalidOperationException>(() => Send("Set-PowerSettings", "<Setting><Key>EasyResume</Key><Value>true</Value></Setting>"));
            Assert.Contains("EasyResume=false", Settings());
        }

        /// <summary>
        /// NLSSimulateMode=1 alone switches on IntelligentCooling and DynamicCpuControl. A
        /// CoolQuietModeForTablet line turns IntelligentCooling off while CoolQuietMode.16 still
        /// gives the auto mode.
        /// </summary>
        [Theory]
        [InlineData(new[] { "NLSSimulateMode=1" }, "IntelligentCooling=true IntelligentCoolingAutoMode=false DynamicCpuControl=true")]
        [InlineData(new[] { "CoolQuietMode.16=1", "CoolQuietMode.20=1", "DynamicCpuControl.4=1" },
            "IntelligentCooling=true IntelligentCoolingAutoMode=true DynamicCpuControl=true")]
        [InlineData(new[] { "CoolQuietModeForTablet.4=1", "CoolQuietMode.16=1" },
            "IntelligentCooling=false IntelligentCoolingAutoMode=true DynamicCpuControl=false")]
        public void CapabilityChecksFollowTabletAndSimulateMode(string[] machine, string expected)
        {
            Machine(machine);

            Assert.Contains(expected, Capabilities());
        }

        [Fact]
        public void TabletAutoModeIsSetOnTheTabletObject()
        {
            Machine("CoolQuietModeForTablet.4=1", "CoolQuietMode.24=1");

            // On the tablet type, setting auto mode leaves cooling off and auto mode True.
            Set("IsIntelligentCoolingAutoModeEnabled", "true", "IsIntelligentCoolingEnabled", "false");

            Assert.Contains("IsIntelligentCoolingEnabled=false IsIntelligentCoolingAutoModeEnabled=True", Settings());
            Assert.EndsWith("IntelligentCoolingType=CoolQuietForTablets", Capabilities());
        }

        [Theory]
        [InlineData("1", "1", "True", "false", "0", "False")]
        [InlineData("1", "1", "True", "yes", "1", "True")]
        public void EssentialModeFollowsTheTioRegistryValues(string capability, string currentSetting, string autoMode,
            string newAutoMode, string newCurrentSetting, string newAutoModeRead)
        {
            // These two lines select the Essential type. There the auto mode is read from TIO:
            // CurrentSetting "1" reads as True.
            Machine("CoolQuietMode.24=1", "CoolQuietMode.28=1");
            SetTio(capability, currentSetting);

            Assert.EndsWith("IntelligentCoolingType=Essential", Capabilities());
            Assert.Contains("IsIntelligentCoolingEnabled=false IsIntelligentCoolingAutoModeEnabled=" + autoMode, Settings());

            // Setting "false" writes "0" to CurrentSetting, while "yes" writes "1" and reads back
            // as True.
            Set("IsIntelligentCoolingAutoModeEnabled", newAutoMode);

            // The comparison is against a string, because SetTio and the plugin both store the
            // value as text.
            Assert.Equal(newCurrentSetting, Registry.LocalMachine.OpenSubKey(Tio).GetValue("CurrentSetting"));
            Assert.Contains("IsIntelligentCoolingAutoModeEnabled=" + newAutoModeRead, Settings());
        }
    }
}

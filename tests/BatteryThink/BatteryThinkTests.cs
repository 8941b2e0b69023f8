/*
 * Tests the Think plug-in end to end. Each test points DotNetRuntime.FileVariable at its own temp
 * file of slot.key=value lines. The constructor fills that file with TwoBatteries, and Dispose
 * restores the variable's old value and deletes the file. Most tests send a ContractRequest
 * through PluginEntry.HandleAppRequest with Send and search the answer's Data text. The converter
 * tests instead read slot 1 through Native.BatteryInterface and call ContractConverter directly.
 * The reset test stands in for the recondition service with its own pipe servers. The reset-status
 * test writes the registry values the plug-in reads, then puts back whatever was there before.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;
using Evritra.Modern.Plugins.Battery.Think;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Xunit;

namespace Tests.BatteryThink
{
    /// <summary>The Think plug-in on the battery layer (Native), fed by the power manager stand-in's file.</summary>
    public class BatteryThinkTests : IDisposable
    {
        private const string Mgmt = "SystemManagement.BatteryMgmt";
        /// <summary>
        /// Ends in a backslash, so appending a name gives a subkey. The reset-status test builds
        /// both ReconditionState and the per-barcode log keys this way.
        /// </summary>
        private const string DataKey = @"SOFTWARE\Evritra\PWRMGRV\ConfKeys\Data\";
        /// <summary>
        /// Slot 1 is charging on AC, supports gauge reset and has a 40 to 80 threshold. Slot 2 is
        /// discharging with Condition 16. The two barcodes name the log keys that the reset-status
        /// test writes.
        /// </summary>
        private const string TwoBatteries = "1.ChargeStatus=2\n1.AcAttached=1\n1.Health=0\n1.Condition=0\n1.GaugeReset=1\n"
            + "1.ThresholdEnabled=1\n1.ThresholdStart=40\n1.ThresholdStop=80\n1.BarCode=TESTBC1\n"
            + "2.ChargeStatus=1\n2.Condition=16\n2.BarCode=TESTBC2\n";
        /// <summary>
        /// The recondition state values. The reset-status test saves them first and restores them
        /// afterwards, so a state already in the registry survives the run.
        /// </summary>
        private static readonly string[] StateValues = { "Battery", "Stage", "StageNum" };

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own temp file. The old
        /// variable value is kept so that Dispose can put it back.
        /// </summary>
        private readonly string mFile = Path.GetTempFileName();
        private readonly string mOldFile = Environment.GetEnvironmentVariable(DotNetRuntime.FileVariable);

        public BatteryThinkTests()
        {
            Environment.SetEnvironmentVariable(DotNetRuntime.FileVariable, mFile);
            File.WriteAllText(mFile, TwoBatteries);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(DotNetRuntime.FileVariable, mOldFile);
            File.Delete(mFile);
        }

        /// <summary>
        /// Uses a fresh plug-in for each call. A test that needs state kept between two commands
        /// passes the same PluginEntry to the other overload.
        /// </summary>
        private static string Send(string contract, string command, params string[] settings)
        {
            return Send(new PluginEntry(), contract, command, settings);
        }

        /// <summary>
        /// settings holds key, value pairs. With an odd count the last key is dropped, because the
        /// loop needs i + 1 inside the array: ("A", "1", "B") adds only A=1. The answer must hold
        /// exactly one Data element, or Single throws.
        /// </summary>
        private static string Send(PluginEntry plugin, string contract, string command, params string[] settings)
        {
            var parameter = new BatteryMgmtRequest();
            for (int i = 0; i + 1 < settings.Length; i += 2)
            {
                parameter.SettingList.Add(new Evritra.Modern.Contracts.Battery.Common.Setting(settings[i], settings[i + 1]));
            }
            string request = new XElement("ContractRequest", new XElement("Name", contract),
                new XElement("Command", new XElement("Name", command), new XElement("Parameter", Serializer.Serialize(parameter)))).ToString();
            // Every intermediate answer is accepted and the cancel event is never set, so the call
            // runs on to its final answer.
            string response = plugin.HandleAppRequest(request, intermediate => true, new ManualResetEvent(false));
            return XElement.Parse(response).Descendants("Data").Single().Value;
        }

        [Theory]
        [InlineData("SystemInformation.Battery", "Get-Capability", "<Key>BatteryInformation</Key>")]
        [InlineData("SystemInformation.Battery", "Get-BatteryInformation", "<BarCodingNumber>TESTBC2</BarCodingNumber>")]
        [InlineData(Mgmt, "Get-Capability", "<Key>BatteryReset</Key>")]
        [InlineData(Mgmt, "Get-BatteryStatus", "<Value>Charging</Value>")]
        [InlineData(Mgmt, "Get-BatteryResetStatus", "<Key>IsResetRunning</Key>")]
        [InlineData(Mgmt, "Get-BatteryChargeThreshold", "<StartValue>40</StartValue>")]
        public void GetCommandsAnswerFromTheBatteries(string contract, string command, string expected)
        {
            // Each row checks only a fragment of the answer, so it holds whatever order or extra
            // content the plug-in adds.
            Assert.Contains(expected, Send(contract, command));
        }

        [Fact]
        public void SetThresholdSkipsAValueThatDoesNotParseAndTheNextGetShowsTheRest()
        {
            var plugin = new PluginEntry();
            // Each value has the form slot,enabled,start,stop. The first setting's start value
            // "fifty" does not parse and is skipped. Only the second setting, slot 1 off at 55 to
            // 90, takes effect, and the same plug-in then answers the Get.
            Send(plugin, Mgmt, "Set-BatteryChargeThreshold", "EnableBatteryChargeThreshold", "1,True,fifty,90",
                "DisableBatteryChargeThreshold", "1,False,55,90");
            var thresholds = Serializer.Deserialize<BatteryMgmtResponse>(Send(plugin, Mgmt, "Get-BatteryChargeThreshold")).ChargeThresholdList;
            Assert.Equal("1 False 55 90", string.Join("|", thresholds.Select(t => t.Slot + " " + t.IsEnabled + " " + t.StartValue + " " + t.StopValue)));
        }

        [Fact]
        public void SetThresholdWithoutParameterGetsTheEmptyAnswer()
        {
            string request = new XElement("ContractRequest", new XElement("Name", Mgmt),
                new XElement("Command", new XElement("Name", "Set-BatteryChargeThreshold"))).ToString();
            var data = XElement.Parse(new PluginEntry().HandleAppRequest(request, intermediate => true, new ManualResetEvent(false))).Descendants("Data").Single();
            // Joining the Data text with its DataType checks both in one assertion: an empty
            // string of type System.String.
            Assert.Equal("|System.String", data.Value + "|" + data.Parent.Element("DataType").Value);
        }

        [Theory]
        [InlineData("Start-BatteryReset")]
        [InlineData("Stop-BatteryReset")]
        public void ResetSendsOneCommandPerSlotAndAStopStays(string command)
        {
            // Two server instances up front keep the pipe listening between the plug-in's two sends.
            var pipes = Enumerable.Range(0, 2).Select(i => new NamedPipeServerStream("ReconditionPipe" + Environment.UserName,
                PipeDirection.In, 2)).ToList();
            // Select is lazy and ToList runs inside the task, so the two pipes are served one
            // after the other. Each one is read until four bytes have arrived or Read returns 0.
            var listener = Task.Run(() => pipes.Select(pipe =>
            {
                using (pipe)
                {
                    pipe.WaitForConnection();
                    var bytes = new byte[4];
                    for (int read = 0, count = 1; read < 4 && count > 0; read += count)
                    {
                        count = pipe.Read(bytes, read, 4 - read);
                    }
                    return BitConverter.ToInt32(bytes, 0);
                }
            }).ToList());
            // Slot 1 is named for both stop and start, and slot 2 only for start. Whichever of the
            // two commands is sent, exactly one command per slot is expected.
            Send(Mgmt, command, "StopBatteryResetForBatterySlot", "1", "StartBatteryResetForBatterySlot", "1",
                "StartBatteryResetForBatterySlot", "2");
            // Bounds the wait, so a second connection that never comes fails the test after five
            // seconds.
            Assert.True(listener.Wait(5000));
            Assert.Equal(new[] { 0x0001, 0x0102 }, listener.Result.OrderBy(v => v));
        }

        [Theory]
        [InlineData("1.ChargeStatus=2\n1.AcAttached=1", "Charging")]
        [InlineData("1.ChargeStatus=1\n1.AcAttached=1", "Discharging")]
        [InlineData("1.ChargeStatus=0\n1.AcAttached=1", "PowerRetention")]
        [InlineData("1.ChargeStatus=0\n1.AcAttached=0", "Full")]
        [InlineData("1.ChargeStatus=7", "Unknown")]
        [InlineData("1.AcAttached=1", "Unknown")]
        public void ChargeStatusMapsRawCodesAndSplitsAFullBatteryByAc(string slot, string expected)
        {
            // Replaces the file with slot 1's lines only. Code 2 gives Charging and code 1 gives
            // Discharging. Code 0 splits by AcAttached into PowerRetention with AC and Full
            // without. An unknown code, or no ChargeStatus at all, gives Unknown.
            File.WriteAllText(mFile, slot);
            Assert.Equal(expected, ContractConverter.ToChargeStatus(new Native.BatteryInterface().QueryBattery(1)).ToString());
        }

        [Theory]
        [InlineData("1.Condition=144\n1.Health=0", "NonEvritra", "NonOptimal")]
        [InlineData("1.Condition=16\n1.Health=0", "InDurability", "NonOptimal")]
        [InlineData("1.Condition=3\n1.Health=0", "DataInvalid", "Good")]
        [InlineData("1.Condition=0\n1.Health=10", "Deplebated", "NonOptimal")]
        [InlineData("1.Condition=0\n1.Health=5", "NotPresent", "NotPresent")]
        [InlineData("1.Condition=0\n1.Health=0", "Normal", "Good")]
        public void ConditionAndHealthTakeTheFirstFlagInOrder(string slot, string condition, string health)
        {
            // Every row gets ChargeStatus=1 in front of its Condition and Health lines. The two
            // results are joined so that one assertion checks the pair.
            File.WriteAllText(mFile, "1.ChargeStatus=1\n" + slot);
            var battery = new Native.BatteryInterface().QueryBattery(1);
            Assert.Equal(condition + " " + health, ContractConverter.ToCondition(battery) + " " + ContractConverter.ToBatteryHealth(battery));
        }

        [Fact]
        public void StatusOfABatteryWithoutConditionTakesItsHealth()
        {
            // A Battery built in memory with only its number set, so its condition keeps its
            // default value. The status must then carry a BatteryHealth of Good.
            var battery = new Evritra.Modern.Portable.Battery.Battery { BatteryNumber = 1 };
            Assert.Contains(ContractConverter.ToBatteryStatus(battery).SettingList, s => s.Key == "BatteryHealth" && s.Value == "Good");
        }

        [Theory]
        [InlineData("2.GaugeReset=1\n2.ThresholdStart=40", true)]
        [InlineData("1.GaugeReset=0", false)]
        public void CapabilityLoopsGetPastASlotWithoutBatteryOrSupport(string slots, bool expected)
        {
            // Row one leaves slot 1 empty and gives only slot 2 support, so the capability loop
            // must go on past slot 1. Row two has a battery in slot 1 with no gauge reset or
            // threshold values, so neither key may appear.
            File.WriteAllText(mFile, slots);
            string capabilities = Send(Mgmt, "Get-Capability");
            Assert.Equal(expected, capabilities.Contains("<Key>BatteryReset</Key>"));
            Assert.Equal(expected, capabilities.Contains("<Key>BatteryChargeThreshold</Key>"));
        }

        [Fact]
        public void ResetStatusShowsTheRunningSlotOnlyAndNoTimeForALogThatDoesNotParse()
        {
            // Registry.GetValue gives null when the key or the value is missing, so a null in
            // saved means there is nothing to restore.
            var saved = StateValues.ToDictionary(name => name, name => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + DataKey + "ReconditionState", name, null));
            try
            {
                // Key names end in \ as GaugeResetTool opens them: Mono keeps one cached key per name.
                using (RegistryKey state = Registry.LocalMachine.CreateSubKey(DataKey + @"ReconditionState\"))
                {
                    state.SetValue("Battery", "2");
                    state.SetValue("Stage", "3");
                }
                // TESTBC1's high time stamp part does not parse, so slot 1's entry ends with an
                // empty time.
                using (RegistryKey log = Registry.LocalMachine.CreateSubKey(DataKey + @"TESTBC1\"))
                {
                    log.SetValue("ReconditionError", "0");
                    log.SetValue("TimeStampHigh", "high");
                    log.SetValue("TimeStampLow", "5");
                }
                using (RegistryKey log = Registry.LocalMachine.CreateSubKey(DataKey + @"TESTBC2\"))
                {
                    log.SetValue("TimeStampHigh", "30000000");
                    log.SetValue("TimeStampLow", "0");
                }
                var status = Serializer.Deserialize<BatteryMgmtResponse>(Send(Mgmt, "Get-BatteryResetStatus")).BatteryResetStatus;
                // Slot 2 is the running one, from the state written above. Its expected time is
                // computed by ResetResult.ToTimeStamp from the same two parts, so the test does
                // not fix the time format.
                Assert.Equal(new[] { "1 False PreConditionDischarging ", "2 True ResetCharging " + ResetResult.ToTimeStamp(30000000, 0) },
                    status.Select(s => s.Slot + " " + string.Join(" ", s.SettingList.Select(setting => setting.Value))));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(DataKey + "TESTBC1", false);
                Registry.LocalMachine.DeleteSubKeyTree(DataKey + "TESTBC2", false);
                // If none of the three values existed before, the whole state key is deleted.
                // Otherwise each value is put back, or removed if it was absent.
                if (saved.Values.All(value => value == null))
                {
                    Registry.LocalMachine.DeleteSubKeyTree(DataKey + @"ReconditionState\", false);
                }
                else
                {
                    using (RegistryKey state = Registry.LocalMachine.CreateSubKey(DataKey + @"ReconditionState\"))
                    {
                        foreach (var value in saved)
                        {
                            if (value.Value == null)
                            {
                                state.DeleteValue(value.Key, false);
                            }
                            else
                            {
                                state.SetValue(value.Key, value.Value);
                            }
                        }
                    }
                }
            }
        }
    }
}

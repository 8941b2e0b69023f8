/*
 * Rewrites the Idea plug-in's two environment files before every test. The energy driver file
 * starts in charge mode 1, and the battery file holds one battery, in slot 2. All tests share one
 * PluginEntry and the event monitor singleton, so any test that changes the charge mode sets it
 * back to 1. The monitor tests run inside FromZero, which stops the monitor down to a start count
 * of zero, checks a fresh start and then restores the count. Serves, Notified and StopAll register
 * named events and watch for them being set, to tell whether the loop answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Security;
using System.Threading;
using Evritra.Modern.Plugins.Idea.Ideapad.EvritraVirtualPowerControllerEventMonitor;
using Evritra.Modern.Plugins.IdeaBatteryPlugin;
using Xunit;

namespace Tests.IdeaBattery
{
    /// <summary>
    /// The Idea battery plug-in through PluginEntry.HandleAppRequest, and the rules of the VPC
    /// event monitor it rests on. The energy driver stand-in reads its machine file once per
    /// process, so every test here sets it up first.
    /// </summary>
    public class IdeaBatteryTests : IDisposable
    {
        private const string Mgmt = "SystemManagement.BatteryMgmt";
        /// <summary>
        /// Paired by index with Files: the first file goes to EVRITRA_ENERGYDRV and the second to
        /// EVRITRA_BATTERY_FILE.
        /// </summary>
        private static readonly string[] Variables = { "EVRITRA_ENERGYDRV", "EVRITRA_BATTERY_FILE" };
        private static readonly string[] Files = { "BatteryMode=1\n", "2.RemainingPercentage=57\n2.BarCode=TESTBAT1\n" };
        private static readonly SelnotraVpcEventMonitor Monitor = SelnotraVpcEventMonitor.Instance();
        private static PluginEntry Plugin;
        /// <summary>
        /// The variables' values before the test, which Dispose puts back.
        /// </summary>
        private readonly string[] _saved = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);

        public IdeaBatteryTests()
        {
            for (int i = 0; i < Files.Length; i++)
            {
                // Uses one fixed path per variable in the temp folder. Every test rewrites the
                // file, and it is left in place afterwards.
                string path = Path.Combine(Path.GetTempPath(), "idea-" + Variables[i] + ".txt");
                File.WriteAllText(path, Files[i]);
                Environment.SetEnvironmentVariable(Variables[i], path);
            }
            // Made once and kept in a static, so state set through it carries over from test to
            // test.
            Plugin = Plugin ?? new PluginEntry();
        }

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
        }

        private static string Send(string contract, string command, string parameter = null, Func<string, bool> responseFunction = null, WaitHandle cancelEvent = null)
        {
            // SecurityElement.Escape turns the parameter's XML into text inside Parameter.
            string xml = "<ContractRequest><Name>" + contract + "</Name><Command><Name>" + command + "</Name>"
                + (parameter == null ? "" : "<Parameter>" + SecurityElement.Escape(parameter) + "</Parameter>") + "</Command></ContractRequest>";
            // By default every intermediate answer is accepted and the cancel event is never set.
            return Plugin.HandleAppRequest(xml, responseFunction ?? (s => true), cancelEvent ?? new ManualResetEvent(false));
        }

        private static string Mode(uint mode)
        {
            // Builds a regex for the answer, in which the charge mode XML comes back escaped.
            // Mode(3) matches the escaped Key BatteryChargeMode, then whitespace, then an escaped
            // Value of 3 followed by the escaped opening bracket. That trailing bracket keeps 3
            // from matching a value such as 30.
            return "Key&gt;BatteryChargeMode&lt;/Key&gt;\\s*&lt;Value&gt;" + mode + "&lt;";
        }

        private static string SetMode(string value)
        {
            return Send(Mgmt, "Set-BatteryChargeMode", "<BatteryMgmtRequest><SettingList><Setting><Key>BatteryChargeMode</Key><Value>" + value + "</Value></Setting></SettingList></BatteryMgmtRequest>");
        }

        [Theory]
        [InlineData("SystemInformation.Battery", "Get-Capability", "Key&gt;BatteryInformation&lt;/Key&gt;\\s*&lt;Value&gt;True")]
        [InlineData("SystemInformation.Battery", "Get-BatteryInformation", "SlotNumber&gt;2&lt;/BatterySlotNumber&gt;\\s*&lt;BarCodingNumber&gt;TESTBAT1")]
        [InlineData(Mgmt, "Get-Capability", "Key&gt;BatteryStatus&lt;/Key&gt;\\s*&lt;Value&gt;True(.|\\n)*Key&gt;BatteryChargeMode&lt;/Key&gt;\\s*&lt;Value&gt;True")]
        [InlineData(Mgmt, "Get-BatteryStatus", "&lt;Slot&gt;2(.|\\n)*Key&gt;RemainingPercentage&lt;/Key&gt;\\s*&lt;Value&gt;57")]
        public void GetsAnswerFromTheMachine(string contract, string command, string expected)
        {
            // Only slot 2 holds a battery, so neither slot field may name slot 1.
            string answer = Send(contract, command);
            Assert.Matches(expected, answer);
            Assert.DoesNotContain("Slot&gt;1&lt;", answer);
            Assert.DoesNotContain("SlotNumber&gt;1&lt;", answer);
        }

        [Fact]
        public void SetChargeModeThenGetShowsIt()
        {
            SetMode("3");
            Assert.Matches(Mode(3), Send(Mgmt, "Get-BatteryChargeMode", "<BatteryMgmtRequest />"));
            // Ends on 1, the file's mode, so later tests on the shared plug-in start from it.
            SetMode("1");
            Assert.Matches(Mode(1), Send(Mgmt, "Get-BatteryChargeMode", "<BatteryMgmtRequest />"));
        }

        [Fact]
        public void SetChargeModeThatIsNotANumberFails()
        {
            // A value that does not parse throws out of HandleAppRequest, and the mode stays at 1.
            Assert.ThrowsAny<Exception>(() => SetMode("fast"));
            Assert.Matches(Mode(1), Send(Mgmt, "Get-BatteryChargeMode", "<BatteryMgmtRequest />"));
        }

        [Fact]
        public void ChargeModeOnSystemChangeAnswersAtOnceAfterEachSetAndAtTheEnd()
        {
            var intermediates = new List<string>();
            var first = new ManualResetEvent(false);
            string final = null;
            // Waits 1.5 seconds for changes. Each intermediate answer is recorded, and the first
            // one releases the main thread.
            var waiting = new Thread(() => final = Send(Mgmt, "Get-BatteryChargeModeOnSystemChange", "<BatteryMgmtRequest><ResponseDuration>PT1.5S</ResponseDuration></BatteryMgmtRequest>",
                s => { lock (intermediates) intermediates.Add(s); first.Set(); return true; }));
            waiting.Start();
            // The first intermediate, which carries the current mode 1, comes before any change.
            // Setting mode 2 only after it makes sure the change falls inside the wait.
            Assert.True(first.WaitOne(5000));
            SetMode("2");
            // Joined before the mode goes back to 1, so that change is not reported. The list
            // holds the first answer and the one for mode 2, and the final answer is marked
            // complete.
            waiting.Join();
            SetMode("1");

            Assert.Equal(2, intermediates.Count);
            Assert.Matches(Mode(1), intermediates[0]);
            Assert.Contains("<IsComplete>false</IsComplete>", intermediates[1]);
            Assert.Matches(Mode(2), intermediates[1]);
            Assert.Contains("<IsComplete>true</IsComplete>", final);
            Assert.Matches(Mode(2), final);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChargeModeOnSystemChangeEndsWithoutDataWhenCancelledOrRefused(bool cancel)
        {
            var cancelEvent = new ManualResetEvent(false);
            var started = DateTime.Now;
            // The callback sets the cancel event and returns cancel. With true, the set event ends
            // the 30-second wait; with false, the refused answer ends it.
            string answer = Send(Mgmt, "Get-BatteryChargeModeOnSystemChange", "<BatteryMgmtRequest><ResponseDuration>PT30S</ResponseDuration></BatteryMgmtRequest>",
                s => { cancelEvent.Set(); return cancel; }, cancelEvent);

            // Well under the 30 seconds asked for, and the answer carries no charge mode.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
            Assert.DoesNotContain("BatteryChargeMode", answer);
        }

        /// <summary>True when a notify of BatteryChargingMode sets the named event within a second.</summary>
        private static bool Notified(EventWaitHandle ewh)
        {
            // Reset first, so that only a set caused by this notify counts.
            ewh.Reset();
            Monitor.NotifySelnotraEvent(SelnotraVpcEventMonitorType.BatteryChargingMode);
            return ewh.WaitOne(1000);
        }

        /// <summary>True when a loop takes a new name's register and notifies it.</summary>
        private static bool Serves()
        {
            // A new name on each call, so no earlier registration can answer for it.
            string name = Guid.NewGuid().ToString();
            using (var ewh = new EventWaitHandle(false, EventResetMode.ManualReset, name))
            {
                Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, name);
                bool notified = Notified(ewh);
                Monitor.UnregisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, name);
                return notified;
            }
        }

        /// <summary>
        /// Stops a serving monitor down to a count of zero and waits for its loop to end: it disposes
        /// the mapping last. (A stop before a new loop has opened its terminal event would leave it running.)
        /// </summary>
        private static void StopAll()
        {
            Assert.True(Serves());
            // Each stop returns the count left. Stopping until it reads 0 ends the loop however
            // many starts were outstanding.
            while (Monitor.StopSelnotraVpcEventMonitorThread() > 0)
            {
            }
            // The loop is over once its memory-mapped file can no longer be opened and
            // OpenExisting throws FileNotFoundException. Up to five seconds are allowed.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    MemoryMappedFile.OpenExisting(SelnotraVpcEventMonitor.ACPI_VPC_DRIVER_FILE_MAPPING_NAME).Dispose();
                    return false;
                }
                catch (FileNotFoundException)
                {
                    return true;
                }
            }, 5000));
        }

        /// <summary>Runs the check from a count of zero with a started monitor, then restores the count.</summary>
        private static void FromZero(Action check)
        {
            // Start returns the new count, so one less is the count before this call. A monitor
            // started twice returns 3 here, which makes count 2.
            int count = Monitor.StartSelnotraVpcEventMonitorThread() - 1;
            StopAll();
            try
            {
                // At a count of zero a notify is refused with MonitorNotStart, and the next start
                // counts as the first again.
                Assert.Equal(SelnotraVpcEventRegistryResult.MonitorNotStart, Monitor.NotifySelnotraEvent(SelnotraVpcEventMonitorType.BatteryChargingMode));
                Assert.Equal(1, Monitor.StartSelnotraVpcEventMonitorThread());
                // The check must leave the monitor started, because StopAll in finally first
                // asserts that it serves.
                check();
            }
            finally
            {
                StopAll();
                // Starts the monitor again as many times as it had been started before FromZero.
                for (int i = 0; i < count; i++)
                    Monitor.StartSelnotraVpcEventMonitorThread();
            }
        }

        [Fact]
        public void LaterStartsOnlyCountAndTheStopAtZeroEndsTheLoop()
        {
            FromZero(() =>
            {
                // A second start only raises the count, and a stop back to 1 leaves the loop
                // serving.
                Assert.Equal(2, Monitor.StartSelnotraVpcEventMonitorThread());
                Assert.Equal(1, Monitor.StopSelnotraVpcEventMonitorThread());
                Assert.True(Serves());
                StopAll();
                // At zero a register is refused with MonitorNotStart. The start after it leaves
                // the monitor running for FromZero's cleanup.
                Assert.Equal(SelnotraVpcEventRegistryResult.MonitorNotStart, Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, "x"));
                Monitor.StartSelnotraVpcEventMonitorThread();
            });
        }

        [Fact]
        public void StartAfterADriverThatDidNotOpenTriesAgain()
        {
            FromZero(() =>
            {
                StopAll();
                // Points the private driver name at a device that does not exist, so the start
                // cannot open it and returns 0. The name is restored in finally.
                FieldInfo driver = typeof(SelnotraVpcEventMonitor).GetField("g_acpiVpcDriverName", BindingFlags.NonPublic | BindingFlags.Static);
                object name = driver.GetValue(null);
                driver.SetValue(null, @"\\.\NoSuchDrv");
                try
                {
                    Assert.Equal(0, Monitor.StartSelnotraVpcEventMonitorThread());
                }
                finally
                {
                    driver.SetValue(null, name);
                }
                // The failed start left the count at 0, so the next start, with the real name,
                // counts 1.
                Assert.Equal(1, Monitor.StartSelnotraVpcEventMonitorThread());
            });
        }

        [Fact]
        public void StartBeforeTheStoppedLoopHasClosedItsTerminalEventServes()
        {
            FromZero(() =>
            {
                // Held open here, the named event outlives the old loop's handle.
                using (var terminal = new EventWaitHandle(false, EventResetMode.ManualReset, SelnotraVpcEventMonitor.ACPI_VPC_DRIVER_TERMINAL_EVENT_NAME))
                {
                    // The stop signals the terminal event. The spin then waits up to two seconds
                    // for the event to read unsignalled, and its outcome is not checked. A start
                    // straight after must still give a loop that serves.
                    Assert.Equal(0, Monitor.StopSelnotraVpcEventMonitorThread());
                    SpinWait.SpinUntil(() => !terminal.WaitOne(0), 2000);
                    Assert.Equal(1, Monitor.StartSelnotraVpcEventMonitorThread());
                    Assert.True(Serves());
                }
            });
        }

        [Fact]
        public void NameRegisteredTwiceIsKeptOnce()
        {
            FromZero(() =>
            {
                string name = Guid.NewGuid().ToString();
                using (var ewh = new EventWaitHandle(false, EventResetMode.ManualReset, name))
                {
                    // The same name is registered twice, then unregistered once. If the name had
                    // been stored twice, its second copy would still be notified.
                    Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, name);
                    Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, name);
                    Assert.True(Notified(ewh));
                    Monitor.UnregisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, name);
                    Assert.False(Notified(ewh));
                }
            });
        }

        [Fact]
        public void NotifyDropsANameWhoseEventIsGone()
        {
            FromZero(() =>
            {
                string live = Guid.NewGuid().ToString(), gone = Guid.NewGuid().ToString();
                using (var liveEwh = new EventWaitHandle(false, EventResetMode.ManualReset, live))
                {
                    // Created and disposed at once, so the name has no open event when the notify
                    // reaches it.
                    new EventWaitHandle(false, EventResetMode.ManualReset, gone).Dispose();
                    Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, live);
                    Monitor.RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType.BatteryChargingMode, gone);
                    // The notify walks the names backwards, so once the live one is set the gone one was visited.
                    Assert.True(Notified(liveEwh));
                    // An event made afresh under the gone name is not set. This shows the notify
                    // removed that name from its list.
                    using (var ewh = new EventWaitHandle(false, EventResetMode.ManualReset, gone))
                        Assert.False(Notified(ewh));
                }
            });
        }

        [Theory]
        [InlineData(false, 99)]
        [InlineData(false, -1)]
        [InlineData(false, (int)SelnotraVpcEventMonitorType.TotalCount)]
        [InlineData(true, (int)SelnotraVpcEventMonitorType.BatteryChargingMode)]
        public void LoopKeepsServingAfterABadIndexOrAnUnknownName(bool unregister, int eventType)
        {
            FromZero(() =>
            {
                if (unregister)
                    Monitor.UnregisterSelnotraVpcEvent((SelnotraVpcEventMonitorType)eventType, Guid.NewGuid().ToString());
                else
                    Monitor.RegisterSelnotraVpcEvent((SelnotraVpcEventMonitorType)eventType, Guid.NewGuid().ToString());
                Assert.True(Serves());
            });
        }
    }
}

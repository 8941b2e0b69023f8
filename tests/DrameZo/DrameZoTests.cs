/*
 * Tests the DrameZo plug-in's answer on whether the Yamaha effect is enabled, which comes from
 * three registry keys: the machine's product name, a supported product list and the FxProperties
 * of one audio render endpoint. SetMachine writes only the values a case needs and leaves a key
 * absent for a null argument. The constructor and Dispose both delete all three keys, so every
 * test starts and ends without them. Tests go either through PluginEntry.HandleAppRequest or
 * straight to ReadRegistry.
 */
using System;
using System.Threading;
using DrameZo.Models;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Xunit;

namespace Tests.DrameZo
{
    public class DrameZoTests : IDisposable
    {
        private const string MachineInfo = @"SOFTWARE\CALTETIX\MachineInfo";
        private const string Support = @"SOFTWARE\CALTETIX\NECPC Settings\SupportFunctions\YamahaEx";
        private const string Endpoint = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render\{0.0.0.00000000.test}";

        /// <summary>
        /// Clears any keys left by an earlier run before the test writes its own.
        /// </summary>
        public DrameZoTests() => Dispose();

        public void Dispose()
        {
            foreach (var key in new[] { MachineInfo, Support, Endpoint })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }

        private static void SetMachine(string product, string supportList, string effectValueName)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(MachineInfo))
                key.SetValue("ProductName", product);
            if (supportList != null)
                using (var key = Registry.LocalMachine.CreateSubKey(Support))
                    key.SetValue("ProductName", supportList);
            if (effectValueName != null)
                using (var key = Registry.LocalMachine.CreateSubKey(Endpoint + @"\FxProperties"))
                    key.SetValue(effectValueName, "1");
        }

        private static string Send(string command)
        {
            var request = "<ContractRequest><Name>DrameZo</Name><Command><Name>" + command + "</Name></Command></ContractRequest>";
            var answer = new global::DrameZo.PluginEntry().HandleAppRequest(request, _ => true, new ManualResetEvent(false));
            // Takes the Data text of the deserialized BrokerResponseTask, which is what the
            // assertions search.
            return Serializer.Deserialize<BrokerResponseTask>(answer).ContractResponse.Response.Data;
        }

        [Fact]
        public void GetYamahaIsEnabledAnswersFromTheRegistry()
        {
            SetMachine("LS151Q", "LS151Q,LF152Q", "{1315ACCC-3D6D-499D-A5B8-0FA46B4DF6A0},3");

            Assert.Contains("<IsEnabled>true</IsEnabled>", Send("GetYamahaIsEnabled"));
        }

        /// <summary>
        /// The expected values show that the product name check and the endpoint effect value must
        /// both pass. A product outside the list, a missing effect value or another effect value
        /// each turn the effect off.
        /// </summary>
        [Theory]
        [InlineData("LX999Q", "LS151Q,LF152Q", "{1315ACCC-3D6D-499D-A5B8-0FA46B4DF6A0},3", false)]
        [InlineData("LS151Q", null, "{30e75b21-c5ab-4107-854a-c57b920d90bb},1", true)]
        [InlineData("LX999Q", null, "{1315ACCC-3D6D-499D-A5B8-0FA46B4DF6A0},3", false)]
        [InlineData("LS151Q", "LS151Q", null, false)]
        [InlineData("LS151Q", "LS151Q", "{00000000-0000-0000-0000-000000000000},3", false)]
        public void ProductListAndAudioEndpointBothDecide(string product, string supportList, string effectValueName, bool expected)
        {
            SetMachine(product, supportList, effectValueName);

            Assert.Equal(expected, new ReadRegistry().GetYamahaIsEnabled().IsEnabled);
        }

        [Fact]
        public void UnknownCommandGetsTheWrappersAnswer()
        {
            // An unknown command yields the wrapper's error text in Data rather than an exception.
            Assert.Contains("No handler for contract 'DrameZo' command 'GetNothing'", Send("GetNothing"));
        }
    }
}

/*
 * Decides the enabled flag that GetYamahaIsEnabled returns by reading the registry and checking
 * that one file exists. The constructor reads the machine's product name once. GetYamahaIsEnabled
 * uses that name for a platform gate: it matches the name against a product list stored in the
 * registry or, when that key is absent, against a fixed list of model names. Only when the gate
 * passes do the support probes run: first a scan of audio render endpoints, then three key-pair
 * checks that also require the DLL. Every lookup except the endpoint scan uses the process's
 * default registry view.
 */
using Microsoft.Win32;
using DrameZo.Contracts.pluginsData;
using System;
using System.IO;

namespace DrameZo.Models
{
    public class ReadRegistry
    {
        private const string MachineInfoRegPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\CALTETIX\\MachineInfo";
        private const string KeyNameProductName = "ProductName";

        private const string RegkeySupportFunctions = "HKEY_LOCAL_MACHINE\\SOFTWARE\\CALTETIX\\NECPC Settings\\SupportFunctions\\YamahaEx";
        private const string RegkeyYamaha = "ProductName";

        /// <summary>
        /// The ISP, HP/SP and SSO checks each require this file to exist in addition to their
        /// registry values.
        /// </summary>
        private const string YamahaAPOFileName = @"C:\Windows\System32\YamahaAEProp.dll";

        private const string Yamaha152QHPAPORegValueName = "Parameters_HP";
        private const string Yamaha152QSPAPORegValueName = "Parameters_SP";
        private const string YamahaISPHPAPORegKeyName = @"Software\Yamaha APO\{57952558-1EFE-49cc-8E3F-D2CD32D29849}";
        private const string YamahaISPSPAPORegKeyName = @"Software\Yamaha APO\{97682193-F226-4EBB-A5EC-52B35DD7E459}";
        private const string Yamaha152QHPAPORegKeyName = @"Software\Yamaha APO\{69300F94-20CF-4EB3-863C-4A7E905BFAC3}";
        private const string Yamaha152QSPAPORegKeyName = @"Software\Yamaha APO\{C0650D7A-F3DE-4C94-B08A-63AB30E8B31C}";
        private const string SupportFunctionsRegKeyName = @"Software\CALTETIX\NECPC Settings\SupportFunctions\YamahaEx";
        private const string YamahaSPSSORegKeyName = @"Software\Yamaha APO\{97682193-F226-4EBB-A5EC-52B35DD7E459}";
        private const string YamahaSPSSORegValueName = "Parameters_SPSSO";
        private const string YamahaGenerationRegValueName = "{1315ACCC-3D6D-499D-A5B8-0FA46B4DF6A0}";

        private const string AudioRenderRegKeyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\MMDevices\\Audio\\Render";
        private const string FxPropertiesRegKeyName = "FxProperties";
        private const string YamahaMeetingModeRegValueName = "{30E75B21-C5AB-4107-854A-C57B920D90BB}";

        /// <summary>
        /// Set once in the constructor. It stays empty when the product-name key or value is
        /// missing, and an empty name makes both platform gates fail.
        /// </summary>
        private string _productName = "";

        public ReadRegistry()
        {
            var defaultValue = "";
            _productName = GetRegValue(MachineInfoRegPath, KeyNameProductName, defaultValue).ToString();
        }
        /// <summary>
        /// Takes a full key path that starts with the hive name. Registry.GetValue returns null
        /// when the key is absent and defaultValue when only the value is absent. The null case is
        /// mapped back to defaultValue here, so callers get a non-null result whenever they pass a
        /// non-null default.
        /// </summary>
        private object GetRegValue(string keyName, string valueName, object defaultValue)
        {
            object valueObject = defaultValue;
            object value = Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
            if (value != null)
            {
                valueObject = value;
            }

            return valueObject;
        }

        /// <summary>
        /// Opens the subkey under HKLM read-only and reports whether the named value is present. A
        /// missing key and a missing value both give false, and the key is closed before returning.
        /// The value's content, even an empty string, does not matter.
        /// </summary>
        private bool IsRegistryValueExist(string regKeyPath, string regKeyName)
        {
            bool regExist = false;

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regKeyPath);
            object regValue = null;
            if (regKey != null)
            {
                regValue = regKey.GetValue(regKeyName);
                regKey.Close();
            }

            if (regValue != null)
                regExist = true;

            return regExist;
        }

        /// <summary>
        /// Only the key's existence is tested; nothing inside it is read here. Its presence chooses
        /// which platform gate GetYamahaIsEnabled applies.
        /// </summary>
        private bool SupportYamahaFunctions()
        {
            bool isSupport = false;

            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SupportFunctionsRegKeyName);
            if (regKey != null)
            {
                isSupport = true;
                regKey.Close();
            }

            return isSupport;
        }


        public YamahaIsEnabled GetYamahaIsEnabled()
        {
            var result = new YamahaIsEnabled();

            bool isForceEnabled = false;

            // When the support key exists, the gate is a substring test. The ProductName value
            // under that key must contain the machine's product name, so a stored value of "AAA
            // BBB" accepts a machine named "BBB". Both strings must be non-empty.
            if (SupportYamahaFunctions())
            {
                string supportedProduct = "";
                supportedProduct = GetRegValue(RegkeySupportFunctions, RegkeyYamaha, supportedProduct).ToString();
                isForceEnabled = (!string.IsNullOrEmpty(_productName) && !string.IsNullOrEmpty(supportedProduct) && supportedProduct.Contains(_productName));
            }
            else
            {
                // Without the support key, the gate falls back to the hard-coded model list.
                isForceEnabled = Is151Q2161QSupportedPlatform();
            }


            // The endpoint scan is tried first. The && short-circuits, so when the gate is false
            // no probe runs and the result stays false.
            result.IsEnabled = (isForceEnabled && IsYamahaDCHUSupport());
            if (false == result.IsEnabled)
            {
                // Reached only when the gate failed or the scan found nothing. Any one of the
                // three checks is enough, and they are evaluated left to right until one succeeds.
                result.IsEnabled = (isForceEnabled && (IsYamahaHPSPSupport() || IsYamahaISPSupport() || IsYamahaSSOSupport()));
            }
            return result;
        }

        /// <summary>
        /// Exact, case-sensitive comparison against a fixed list of product names. A name not in
        /// the list, including an empty one, returns false.
        /// </summary>
        private bool Is151Q2161QSupportedPlatform()
        {
            string pn = _productName;
            return (pn == "LDN151Q" || pn == "LDS151Q" || pn == "LLH151Q" || pn == "LLL151Q" || pn == "LS151Q" ||
                pn == "LZN151Q" || pn == "LZH151Q" || pn == "LF151Q" || pn == "LDN152Q" || pn == "LDS152Q" ||
                pn == "LLH152Q" || pn == "LLL152Q" || pn == "LS152Q" || pn == "LZN152Q" || pn == "LZH152Q" ||
                pn == "LF152Q" || pn == "LDN154Q" || pn == "LDS154Q" || pn == "LLH154Q" || pn == "LLL154Q" ||
                pn == "LS154Q" || pn == "LZN154Q" || pn == "LZH154Q" || pn == "LF154Q" || pn == "LLH161Q" ||
                pn == "LLL161Q" || pn == "LS161Q" || pn == "LZN161Q" || pn == "LZH161Q" || pn == "LF161Q" || pn == "LDN161Q");
        }
        /// <summary>
        /// Needs values in two keys plus the DLL. The first key is checked first, so the second key
        /// and the file are read only when it holds the value.
        /// </summary>
        private bool IsYamahaISPSupport()
        {
            if (true != IsRegistryValueExist(YamahaISPHPAPORegKeyName, Yamaha152QHPAPORegValueName))
                return false;

            if (IsRegistryValueExist(YamahaISPSPAPORegKeyName, Yamaha152QSPAPORegValueName) && File.Exists(YamahaAPOFileName))
                return true;

            return false;
        }
        /// <summary>
        /// Same shape as IsYamahaISPSupport, but against the other pair of keys, with the same two
        /// value names.
        /// </summary>
        private bool IsYamahaHPSPSupport()
        {
            if (true != IsRegistryValueExist(Yamaha152QHPAPORegKeyName, Yamaha152QHPAPORegValueName))
                return false;

            if (IsRegistryValueExist(Yamaha152QSPAPORegKeyName, Yamaha152QSPAPORegValueName) && File.Exists(YamahaAPOFileName))
                return true;

            return false;

        }
        /// <summary>
        /// Shares its first check with IsYamahaISPSupport, then looks for a different value name
        /// under YamahaSPSSORegKeyName before checking the file.
        /// </summary>
        private bool IsYamahaSSOSupport()
        {
            if (true != IsRegistryValueExist(YamahaISPHPAPORegKeyName, Yamaha152QHPAPORegValueName))
                return false;

            if (IsRegistryValueExist(YamahaSPSSORegKeyName, YamahaSPSSORegValueName) && File.Exists(YamahaAPOFileName))
                return true;

            return false;
        }
        /// <summary>
        /// Returns true if any render endpoint's FxProperties subkey has a value name containing
        /// either GUID constant. It stops at the first match and closes both open keys before
        /// returning.
        /// </summary>
        private bool IsYamahaDCHUSupport()
        {
            try
            {
                // Opening the hive with an explicit view reads the 64-bit registry on a 64-bit OS
                // even from a 32-bit process, unlike the Registry.LocalMachine lookups above.
                var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey audioRenderRegKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(AudioRenderRegKeyName);
                if (audioRenderRegKey == null)
                    return false;

                // Each subkey of Render is one endpoint; endpoints without an FxProperties subkey
                // are skipped.
                foreach (var endpointName in audioRenderRegKey.GetSubKeyNames())
                {
                    string fxPropertiesPath = string.Format("{0}\\{1}", endpointName, FxPropertiesRegKeyName);
                    RegistryKey fxPropertiesRegKey = audioRenderRegKey.OpenSubKey(fxPropertiesPath);
                    if (fxPropertiesRegKey != null)
                    {
                        foreach (string valueName in fxPropertiesRegKey.GetValueNames())
                        {
                            // Value names are upper-cased before the substring test, so lower-case
                            // hex digits in a stored name still match the upper-case constants.
                            // Text after the GUID, such as a suffix, does not prevent a match.
                            if (valueName.ToUpper().Contains(YamahaGenerationRegValueName) || valueName.ToUpper().Contains(YamahaMeetingModeRegValueName))
                            {
                                fxPropertiesRegKey.Close();
                                audioRenderRegKey.Close();
                                return true;
                            }
                        }
                        fxPropertiesRegKey.Close();
                    }
                }
                audioRenderRegKey.Close();
                return false;
            }
            catch (Exception )
            {
                // Any registry error, such as denied access, is reported as no support instead of
                // being thrown, unlike the other probes.
                return false;
            }
        }


    }
}

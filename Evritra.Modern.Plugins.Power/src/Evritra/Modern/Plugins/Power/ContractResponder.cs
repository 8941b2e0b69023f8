/*
 * Answers three broker contracts for power features: reporting capabilities, reading all power
 * settings and applying requested settings. Each static entry point builds a new
 * ContractResponder, gathers or applies the data, serializes any result with Serializer and wraps
 * it in a BrokerResponseTask that is already marked complete. Feature state comes from native
 * structures returned by Module1 accessors, read as 32-bit flags at fixed byte offsets. For
 * intelligent cooling, a registry key under HKLM can also decide the mode. No state is kept
 * between calls, because every request uses its own responder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.PluginUtilities;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services;
using Entities = Evritra.Modern.Contracts.Battery.Common;
using Evritra.Modern.Contracts.SystemManagement.Power;
using Microsoft.Win32;
using System.Security.Principal;

namespace Evritra.Modern.Plugins.Power
{
    public partial class ContractResponder : IDisposable
    {
        /// <summary>
        /// Read-only HKLM path. If its Capability value is "1", cooling is treated as the Essential
        /// type, and its CurrentSetting value then supplies the auto-mode state.
        /// </summary>
        private const string KEY_TIO = "SYSTEM\\CurrentControlSet\\Services\\IBMPMSVC\\IC\\TIO";
        private const string VALUE_CAPABILITY = "Capability";
        private const string VALUE_SETTING = "CurrentSetting";
        private const string VALUE_STATUS = "CurrentStatus";

        /// <summary>
        /// Byte offsets into the native feature structures. Each one addresses a 4-byte int that
        /// IsFlagSet reads, so offset 24, for example, covers bytes 24 to 27.
        /// </summary>
        private const int OFFSET_IS_SUPPORTED = 4;
        private const int OFFSET_IS_SUPPORTED_ON_ACPI = 8;
        private const int OFFSET_IS_AFFECTED_BY_FAN_SETTING = 16;
        private const int OFFSET_IS_THERMAL_MONITORING = 20;
        private const int OFFSET_IS_ENABLED = 24;
        private const int OFFSET_IS_AUTO_MODE_ENABLED = 28;

        public ContractResponder()
        {
        }

        /// <summary>
        /// Reads the int at pObject plus offset bytes and treats any nonzero value as set. The
        /// caller must pass a valid structure at least offset + 4 bytes long.
        /// </summary>
        private static unsafe bool IsFlagSet(void* pObject, int offset)
        {
            return *(int*)((byte*)pObject + offset) != 0;
        }

        private Entities.Capability CreateCapability(string name, bool value)
        {
            // bool.ToString gives "True" or "False", so the value is lowercased to "true" or
            // "false".
            return new Entities.Capability() { Key = name, Value = value.ToString().ToLower() };
        }

        /// <summary>
        /// Scans the list in order and takes the first entry whose key matches exactly, so with
        /// duplicates the earliest one wins. If nothing matches, the setting argument is left
        /// unchanged and the method returns false.
        /// </summary>
        private bool GetMySetting(ref Entities.Setting setting, string myKey, PowerSettingsRequest request)
        {
            foreach (Entities.Setting configuredSetting in request.SettingList)
            {
                if (configuredSetting.Key == myKey)
                {
                    setting = configuredSetting;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses the value as an unsigned 32-bit number. Text such as "abc", "-1" or anything
        /// above 4294967295 throws, which is caught. In that case the method returns false and
        /// leaves *pValue untouched.
        /// </summary>
        private unsafe bool GetDwordValue(uint* pValue, Entities.Setting setting)
        {
            try
            {
                *pValue = Convert.ToUInt32(setting.Value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes 1 or 0 to *pValue. Only "true" or "false" parse, in any case and with surrounding
        /// whitespace allowed, so "1" is rejected and the method returns false with *pValue
        /// unchanged.
        /// </summary>
        private unsafe bool GetBoolValue(int* pValue, Entities.Setting setting)
        {
            try
            {
                *pValue = Convert.ToBoolean(setting.Value) ? 1 : 0;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores the converted value in pValue and returns false only if the conversion throws.
        /// </summary>
        private bool GetStringValue(ref String pValue, Entities.Setting setting)
        {
            try
            {
                pValue = Convert.ToString(setting.Value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reports the feature only when both the supported flag and the ACPI-supported flag are
        /// set in the cool-quiet structure.
        /// </summary>
        private unsafe bool IsApsInformationCapable()
        {
            var pCoolQuietMode = Module1.theCoolQuietMode();
            return IsFlagSet(pCoolQuietMode, OFFSET_IS_SUPPORTED) && IsFlagSet(pCoolQuietMode, OFFSET_IS_SUPPORTED_ON_ACPI);
        }

        /// <summary>
        /// A nonzero simulate mode returns true before any structure is read.
        /// </summary>
        private unsafe bool IsIntelligentCoolingCapable()
        {
            if (0 != Module1.GetNLSSimulateMode())
            {
                return true;
            }
            var pCoolQuietModeForTablet = Module1.theCoolQuietModeForTablet();
            // A supported tablet structure makes this return false. Otherwise the result is the
            // fan-setting flag, read after rq has been called on the cool-quiet structure.
            if (!IsFlagSet(pCoolQuietModeForTablet, OFFSET_IS_SUPPORTED))
            {
                /* AWCC */
                var pCoolQuietMode = Module1.theCoolQuietMode();
                Module1.rq(pCoolQuietMode);
                return IsFlagSet(pCoolQuietMode, OFFSET_IS_AFFECTED_BY_FAN_SETTING);
            }
            /* AWCC */
            return false;
        }

        /// <summary>
        /// Mirrors IsIntelligentCoolingCapable without the simulate-mode check: a supported tablet
        /// structure gives true, and otherwise the thermal-monitoring flag is read after rq.
        /// </summary>
        private unsafe bool IsIntelligentCoolingAutoModeSupport()
        {
            var pCoolQuietModeForTablet = Module1.theCoolQuietModeForTablet();
            if (!IsFlagSet(pCoolQuietModeForTablet, OFFSET_IS_SUPPORTED))
            {
                /* AWCC */
                var pCoolQuietMode = Module1.theCoolQuietMode();
                Module1.rq(pCoolQuietMode);
                return IsFlagSet(pCoolQuietMode, OFFSET_IS_THERMAL_MONITORING);
            }
            /* AWCC */
            return true;
        }

        /// <summary>
        /// As with intelligent cooling, a nonzero simulate mode short-circuits to true. Otherwise
        /// only the supported flag of the dynamic CPU structure decides.
        /// </summary>
        private unsafe bool IsDynamicCpuControlCapable()
        {
            if (0 != Module1.GetNLSSimulateMode())
            {
                return true;
            }
            var pDynamicCpuControl = Module1.theDynamicCpuControl();
            return IsFlagSet(pDynamicCpuControl, OFFSET_IS_SUPPORTED);
        }

        private unsafe bool IsBatteryStretchCapable()
        {
            var pExtremeBatteryLife = Module1.theExtremeBatteryLife();
            // Capable whenever sk returns nonzero for the extreme-battery-life structure.
            return Module1.sk(pExtremeBatteryLife) != 0;
        }

        /// <summary>
        /// Checks in this order. Registry Capability "1" gives Essential. Any other value, a
        /// missing key or any exception falls through to the tablet structure, which picks
        /// CoolQuietForTablets or CoolQuiet.
        /// </summary>
        private unsafe IntelligentCoolingType GetIntelligentCoolingType()
        {
            RegistryKey engineKey = null;
            String currentCapability = null;
            try
            {
                engineKey = Registry.LocalMachine.OpenSubKey(KEY_TIO);
                if (engineKey != null)
                {
                    // A missing value yields the empty-string default, so ToString never runs on
                    // null, and the comparison with "1" fails.
                    currentCapability = engineKey.GetValue(VALUE_CAPABILITY, String.Empty).ToString();
                    if (string.Compare(currentCapability, "1", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        return IntelligentCoolingType.Essential;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even after the early Essential return, so the key is closed on every path.
                engineKey?.Close();
            }


            {
                var pCoolQuietMode = Module1.theCoolQuietModeForTablet();
                /* AWCC Tablet */
                return (IsFlagSet(pCoolQuietMode, OFFSET_IS_SUPPORTED)) ? IntelligentCoolingType.CoolQuietForTablets : IntelligentCoolingType.CoolQuiet;
            }
        }

        /// <summary>
        /// Each call appends its entries to the same response, so the order of the list follows
        /// this call order, with capabilities before settings.
        /// </summary>
        private PowerSettingsResponse GetPowerSettingsResponse()
        {
            PowerSettingsResponse response = new PowerSettingsResponse();

            /* Capabilities */
            Get30DayStandby(response);
            GetEasyResume(response);
            GetCoolMode(response);
            GetIntelligentCooling(response);
            GetACAdapterInformation(response);
            /* Settings */
            GetAirplanePowerMode(response);
            GetAlwaysOnUSB(response);
            GetDualFanStatus(response);
            GetDynamicCpuControl(response);
            GetSmartHibernation(response);

            return response;
        }

        /// <summary>
        /// Both flags start false and only one source sets them. Essential mode reads the registry,
        /// a supported tablet structure reads sc, and otherwise the two flags are read from the
        /// cool-quiet structure after rq.
        /// </summary>
        private unsafe void GetIntelligentCooling(PowerSettingsResponse response)
        {
            var isAutoModeEnabled = false;
            var isEnabled = false;

            if (IntelligentCoolingType.Essential == GetIntelligentCoolingType())
            {
                RegistryKey essentialKey = null;
                String currentSetting = null;
                /* Essential Thermal Mode */
                try
                {
                    essentialKey = Registry.LocalMachine.OpenSubKey(KEY_TIO);
                    if (essentialKey != null)
                    {
                        currentSetting = essentialKey.GetValue(VALUE_SETTING, String.Empty).ToString();
                        // Only a CurrentSetting of "1" turns auto mode on. Any other value, a
                        // missing key or an exception leaves both flags false.
                        if (string.Compare(currentSetting, "1", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            isAutoModeEnabled = true;
                            isEnabled = false;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    essentialKey?.Close();
                }
            }
            else
            {
                var pCoolQuietModeForTablet = Module1.theCoolQuietModeForTablet();
                /* AWCC Tablet */
                if (IsFlagSet(pCoolQuietModeForTablet, OFFSET_IS_SUPPORTED))
                {
                    // Tablet mode takes its auto state from sc and always reports itself as not
                    // enabled.
                    isAutoModeEnabled = 0 != Module1.sc(Module1.theCoolQuietModeForTablet());
                    isEnabled = false;
                }
                else
                {
                    /* AWCC */
                    var pCoolQuietMode = Module1.theCoolQuietMode();
                    Module1.rq(pCoolQuietMode);
                    // Example: if the int at offset 28 is 1 and the int at 24 is 0, the result is
                    // auto mode on and enabled off.
                    isAutoModeEnabled = IsFlagSet(pCoolQuietMode, OFFSET_IS_AUTO_MODE_ENABLED);
                    isEnabled = IsFlagSet(pCoolQuietMode, OFFSET_IS_ENABLED);
                }
            }

            Entities.Setting enabledSetting = new Entities.Setting();
            enabledSetting.Key = "IsIntelligentCoolingEnabled";
            // The enabled value is lowercased, so it reads "true" or "false".
            enabledSetting.Value = isEnabled.ToString().ToLower();
            response.SettingList.Add(enabledSetting);

            Entities.Setting autoModeSetting = new Entities.Setting();
            autoModeSetting.Key = "IsIntelligentCoolingAutoModeEnabled";
            // This value keeps bool.ToString casing, so it is "True" or "False", unlike the
            // enabled value.
            autoModeSetting.Value = isAutoModeEnabled.ToString();
            response.SettingList.Add(autoModeSetting);
        }

        private unsafe void GetDynamicCpuControl(PowerSettingsResponse response)
        {
            // A nonzero result from ss on the dynamic CPU structure counts as running, and it is
            // reported as lowercase "true" or "false".
            bool isCpuRunning = 0 != Module1.ss(Module1.theDynamicCpuControl());

            Entities.Setting dynamicCpuControlSetting = new Entities.Setting();
            dynamicCpuControlSetting.Key = "DynamicCpuControl";
            dynamicCpuControlSetting.Value = isCpuRunning.ToString().ToLower();
            response.SettingList.Add(dynamicCpuControlSetting);
        }

        private void SetPowerSettingsRequest(string requestString)
        {
            // Every setter below receives the same deserialized request, in this fixed order.
            PowerSettingsRequest request = Serializer.Deserialize<PowerSettingsRequest>(requestString);
            Set30DayStandby(request);
            SetEasyResume(request);
            SetCoolMode(request);
            SetIntelligentCooling(request);
            SetAirplanePowerMode(request);
            SetAlwaysOnUsb(request);
            SetDynamicCpuControl(request);
            SetSmartHibernation(request);
        }

        /// <summary>
        /// Works synchronously and wraps the result with Task.FromResult. Because the method is not
        /// async, any exception thrown while building the response leaves the method directly
        /// instead of producing a faulted task.
        /// </summary>
        public static Task<BrokerResponseTask> GetCapability(ContractRequest request, Func<String, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            ContractResponder responder = new ContractResponder();

            Entities.CapabilityResponse response = responder.GetCapabilityResponse();

            BrokerResponseTask task = new BrokerResponseTask();
            task.IsComplete = true;
            task.PercentageComplete = 100;
            task.ContractResponse = new ContractResponse();
            // The version and DataType strings label the serialized payload for the caller.
            task.ContractResponse.ContractVersion = "1.0.0.0";
            task.ContractResponse.Response = new ResponseData();
            task.ContractResponse.Response.Data = Serializer.Serialize<Entities.CapabilityResponse>(response);
            task.ContractResponse.Response.DataType = "Get-Capability";

            return Task.FromResult(task);
        }

        /// <summary>
        /// Same pattern as GetCapability, but it serializes the full settings list built by
        /// GetPowerSettingsResponse.
        /// </summary>
        public static Task<BrokerResponseTask> GetAllPowerSettings(ContractRequest request, Func<String, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            ContractResponder responder = new ContractResponder();

            PowerSettingsResponse response = responder.GetPowerSettingsResponse();

            BrokerResponseTask task = new BrokerResponseTask();
            task.IsComplete = true;
            task.PercentageComplete = 100;
            task.ContractResponse = new ContractResponse();
            task.ContractResponse.ContractVersion = "1.0.0.0";
            task.ContractResponse.Response = new ResponseData();
            task.ContractResponse.Response.Data = Serializer.Serialize<PowerSettingsResponse>(response);
            task.ContractResponse.Response.DataType = "Get-AllPowerSettings";

            return Task.FromResult(task);
        }

        public static Task<BrokerResponseTask> SetPowerSettings(ContractRequest request, Func<String, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            ContractResponder responder = new ContractResponder();

            // The command parameter must hold a serialized PowerSettingsRequest. A deserialization
            // failure propagates out of this method.
            responder.SetPowerSettingsRequest(request.Command.Parameter);

            BrokerResponseTask task = new BrokerResponseTask();
            task.IsComplete = true;
            task.PercentageComplete = 100;
            task.ContractResponse = new ContractResponse();
            task.ContractResponse.ContractVersion = "1.0.0.0";
            task.ContractResponse.Response = new ResponseData();
            // Setting returns no payload, only a completed task tagged Set-PowerSettings.
            task.ContractResponse.Response.Data = "";
            task.ContractResponse.Response.DataType = "Set-PowerSettings";

            return Task.FromResult(task);
        }

        #region IDisposable Support
        /// <summary>
        /// Holds no resources, so there is nothing to release. Dispose still suppresses
        /// finalization, following the standard pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

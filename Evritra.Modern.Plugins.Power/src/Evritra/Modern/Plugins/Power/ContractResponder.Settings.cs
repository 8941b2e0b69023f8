/*
 * Builds the Power contract's capability list and reads or writes single power settings on feature
 * objects that Module1 hands out as raw pointers. Flag features are read at OFFSET_IS_ENABLED and
 * come back as "true" or "false". Number features are read as an unsigned 4-byte value at
 * OFFSET_VALUE. Each setter looks up its own key in the request with GetMySetting, parses it with
 * GetBoolValue or GetDwordValue, and writes through Module1.Write only when both succeed, so a
 * missing or unparsable key leaves the feature as it was. Intelligent cooling writes to one of
 * three places, chosen by the cooling type and the tablet object's supported flag: the registry,
 * the tablet cool-quiet object or the cool-quiet object.
 */
using System;
using Entities = Evritra.Modern.Contracts.Battery.Common;
using Evritra.Modern.Contracts.SystemManagement.Power;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.Power
{
    public partial class ContractResponder
    {
        /// <summary>
        /// Byte offset of a feature's 4-byte value (not a flag), for the features whose state is a number.
        /// </summary>
        private const int OFFSET_VALUE = 32;

        /// <summary>
        /// Five features answer with their support check through CreateCapability. The cooling type
        /// is added as the ToString text of GetIntelligentCoolingType rather than as a support
        /// flag.
        /// </summary>
        private Entities.CapabilityResponse GetCapabilityResponse()
        {
            Entities.CapabilityResponse response = new Entities.CapabilityResponse();
            response.CapabilityList.Add(CreateCapability("ApsInformation", IsApsInformationCapable()));
            response.CapabilityList.Add(CreateCapability("IntelligentCooling", IsIntelligentCoolingCapable()));
            response.CapabilityList.Add(CreateCapability("IntelligentCoolingAutoMode", IsIntelligentCoolingAutoModeSupport()));
            response.CapabilityList.Add(CreateCapability("DynamicCpuControl", IsDynamicCpuControlCapable()));
            response.CapabilityList.Add(CreateCapability("BatteryStretch", IsBatteryStretchCapable()));
            response.CapabilityList.Add(new Entities.Capability() { Key = "IntelligentCoolingType", Value = GetIntelligentCoolingType().ToString() });
            return response;
        }

        /// <summary>
        /// Each getter appends exactly one setting under its key. The flag features report their
        /// enabled flag, while CoolMode and ACAdapterInformation report their stored number.
        /// </summary>
        private unsafe void Get30DayStandby(PowerSettingsResponse response) { GetFlagSetting(response, "30DayStandby", Module1.the30DayStandby()); }
        private unsafe void GetEasyResume(PowerSettingsResponse response) { GetFlagSetting(response, "EasyResume", Module1.theEasyResume()); }
        private unsafe void GetCoolMode(PowerSettingsResponse response) { GetValueSetting(response, "CoolMode", Module1.theCoolMode()); }
        private unsafe void GetACAdapterInformation(PowerSettingsResponse response) { GetValueSetting(response, "ACAdapterInformation", Module1.theACAdapterInformation()); }
        private unsafe void GetAirplanePowerMode(PowerSettingsResponse response) { GetFlagSetting(response, "AirplanePowerMode", Module1.theAirplanePowerMode()); }
        private unsafe void GetAlwaysOnUSB(PowerSettingsResponse response) { GetFlagSetting(response, "AlwaysOnUSB", Module1.theAlwaysOnUSB()); }
        private unsafe void GetDualFanStatus(PowerSettingsResponse response) { GetFlagSetting(response, "DualFanStatus", Module1.theDualFanStatus()); }
        private unsafe void GetSmartHibernation(PowerSettingsResponse response) { GetFlagSetting(response, "SmartHibernation", Module1.theSmartHibernation()); }

        /// <summary>
        /// These six all write the feature's flag at OFFSET_IS_ENABLED; the intelligent cooling
        /// setter below also writes an auto-mode flag.
        /// </summary>
        private unsafe void Set30DayStandby(PowerSettingsRequest request) { SetFlagSetting(request, "30DayStandby", Module1.the30DayStandby(), OFFSET_IS_ENABLED); }
        private unsafe void SetEasyResume(PowerSettingsRequest request) { SetFlagSetting(request, "EasyResume", Module1.theEasyResume(), OFFSET_IS_ENABLED); }
        private unsafe void SetAirplanePowerMode(PowerSettingsRequest request) { SetFlagSetting(request, "AirplanePowerMode", Module1.theAirplanePowerMode(), OFFSET_IS_ENABLED); }
        private unsafe void SetAlwaysOnUsb(PowerSettingsRequest request) { SetFlagSetting(request, "AlwaysOnUSB", Module1.theAlwaysOnUSB(), OFFSET_IS_ENABLED); }
        private unsafe void SetDynamicCpuControl(PowerSettingsRequest request) { SetFlagSetting(request, "DynamicCpuControl", Module1.theDynamicCpuControl(), OFFSET_IS_ENABLED); }
        private unsafe void SetSmartHibernation(PowerSettingsRequest request) { SetFlagSetting(request, "SmartHibernation", Module1.theSmartHibernation(), OFFSET_IS_ENABLED); }

        private unsafe void SetCoolMode(PowerSettingsRequest request)
        {
            Entities.Setting setting = null;
            uint value = 0;
            // The && stops at a missing key, so GetDwordValue never sees the null setting; a value
            // that fails to parse leaves the current cool mode in place.
            if (GetMySetting(ref setting, "CoolMode", request) && GetDwordValue(&value, setting))
            {
                // The request value is written at the same OFFSET_VALUE that GetValueSetting reads
                // CoolMode from.
                Module1.Write(Module1.theCoolMode(), OFFSET_VALUE, (int)value);
            }
        }

        /// <summary>
        /// Writes what GetIntelligentCooling reads: in Essential mode the TIO CurrentSetting ("1" for
        /// auto mode on, "0" for off), on a tablet its auto-mode flag, else both cool-quiet flags.
        /// </summary>
        private unsafe void SetIntelligentCooling(PowerSettingsRequest request)
        {
            // The cooling type is checked first, so in Essential mode neither cool-quiet object is
            // written, even when the tablet object reports support.
            if (IntelligentCoolingType.Essential == GetIntelligentCoolingType())
            {
                Entities.Setting setting = null;
                int isAutoModeEnabled = 0;
                /* Essential Thermal Mode */
                if (GetMySetting(ref setting, "IsIntelligentCoolingAutoModeEnabled", request) && GetBoolValue(&isAutoModeEnabled, setting))
                {
                    // Any failure opening or writing the key, such as no write access to
                    // HKEY_LOCAL_MACHINE, is swallowed, so the request completes without error and
                    // the TIO value stays unchanged.
                    try
                    {
                        using (RegistryKey essentialKey = Registry.LocalMachine.CreateSubKey(KEY_TIO))
                        {
                            // The int goes in through ToString, so the registry value is stored as
                            // a string rather than a DWORD.
                            essentialKey.SetValue(VALUE_SETTING, isAutoModeEnabled.ToString());
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            else if (IsFlagSet(Module1.theCoolQuietModeForTablet(), OFFSET_IS_SUPPORTED))
            {
                /* AWCC Tablet */
                SetFlagSetting(request, "IsIntelligentCoolingAutoModeEnabled", Module1.theCoolQuietModeForTablet(), OFFSET_IS_AUTO_MODE_ENABLED);
            }
            else
            {
                /* AWCC */
                SetFlagSetting(request, "IsIntelligentCoolingEnabled", Module1.theCoolQuietMode(), OFFSET_IS_ENABLED);
                // The enabled and auto-mode flags come from separate keys and are written
                // independently, so a request carrying only one of them changes only that flag.
                SetFlagSetting(request, "IsIntelligentCoolingAutoModeEnabled", Module1.theCoolQuietMode(), OFFSET_IS_AUTO_MODE_ENABLED);
            }
        }

        /// <summary>
        /// The feature's enabled flag, written "true" or "false" as GetDynamicCpuControl writes it.
        /// </summary>
        private unsafe void GetFlagSetting(PowerSettingsResponse response, string key, void* pObject)
        {
            // bool.ToString gives "True" or "False", and ToLower turns that into the lower-case
            // form.
            response.SettingList.Add(new Entities.Setting(key, IsFlagSet(pObject, OFFSET_IS_ENABLED).ToString().ToLower()));
        }

        private unsafe void GetValueSetting(PowerSettingsResponse response, string key, void* pObject)
        {
            // The value is read as uint, so a stored pattern with the top bit set prints as a
            // large positive number: 0xFFFFFFFF gives 4294967295, not -1.
            response.SettingList.Add(new Entities.Setting(key, (*(uint*)((byte*)pObject + OFFSET_VALUE)).ToString()));
        }

        /// <summary>
        /// The flag is left as it is when the request lacks the key or its value is not "true" or "false".
        /// </summary>
        private unsafe void SetFlagSetting(PowerSettingsRequest request, string key, void* pObject, int offset)
        {
            Entities.Setting setting = null;
            int value = 0;
            if (GetMySetting(ref setting, key, request) && GetBoolValue(&value, setting))
            {
                // The offset decides which flag of the object is written, so one helper serves
                // both the enabled flag and the auto-mode flag.
                Module1.Write(pObject, offset, value);
            }
        }
    }
}

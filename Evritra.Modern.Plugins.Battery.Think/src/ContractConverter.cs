/*
 * Turns one battery reading into the contract objects the plugin returns: a full
 * BatteryInformation record, a BatteryStatus setting list, and a BatteryResetStatus built from a
 * gauge-reset result. Most output fields are strings, so numbers, flags and enum values are
 * written with ToString, and raw enum values are cast to integers first. ToCondition,
 * ToBatteryHealth and ToChargeStatus derive summary states from the same SmartBatteryStatus
 * fields, and ToCondition falls back on ToBatteryHealth when no condition flag decides. Condition
 * flags are checked in a fixed order, so when several are set, the first match in that order wins.
 */
using Evritra.Modern.Contracts.Battery.Common;
using Evritra.Modern.Contracts.SystemInformation.BatteryInformation;
using Evritra.Modern.Contracts.SystemManagement.BatteryManagement;
using Evritra.Modern.Portable.Battery;
using Conditional = System.Diagnostics.ConditionalAttribute;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Linq;
using Enum = System.Enum;
using Regex = System.Text.RegularExpressions.Regex;
using ChargeStatus = Evritra.Modern.Contracts.SystemManagement.BatteryManagement.ChargeStatus;
using DeviceChemistry = Evritra.Modern.Contracts.SystemInformation.BatteryInformation.DeviceChemistry;
using Condition = Evritra.Modern.Contracts.SystemInformation.BatteryInformation.Condition;

using MODERN_CONTRACTS  = Evritra.Modern.Contracts;
namespace Evritra.Modern.Plugins.Battery.Think
{
    /// <summary>
    /// Holds no fields; every member is static and works only on its arguments, so the methods can
    /// be called in any order and from any caller.
    /// </summary>
    public static class ContractConverter
    {
        #region BatteryInformation Conversion
        /// <summary>
        /// Convert battery information to 'BatteryInformation' object
        /// </summary>
        /// <param name="battery">battery</param>
        /// <returns>BatteryInformation</returns>
        public static BatteryInformation ToBatteryInformation(Evritra.Modern.Portable.Battery.Battery battery)
        {
            // Fields are filled one after another from the reading. Warranty and DeviceChemistry
            // are set only when the reading supports them, and otherwise keep whatever default the
            // new object has.
            BatteryInformation output = new BatteryInformation();

            output.BarCodingNumber = battery.SmartBatteryStatus.BarCodeNumber.GetValue();
            output.BatterySlotNumber = battery.BatteryNumber.ToString();
            // The raw portable charge-status value is stored as its integer, not the contract
            // ChargeStatus that ToChargeStatus derives. Consumers of this field therefore see the
            // source numbering, and Full and PowerRetention are not told apart here.
            output.ChargeStatus = ((int)battery.SmartBatteryStatus.ChargeStatus.Value).ToString();
            // The integer of the contract Condition from ToCondition. That method catches its own
            // exceptions and returns Error, so a bad reading shows up here as the Error value and
            // does not throw.
            output.Condition = ((int)ToCondition(battery)).ToString();
            output.Current = battery.SmartBatteryStatus.Current.GetValue();
            output.CycleCount = battery.SmartBatteryStatus.CycleCount.GetValue();
            output.FirstUsedDate = ConversionTools.ToString(battery.SmartBatteryStatus.FirstUsedDate.Value);
            output.FullChargeCapacity = battery.SmartBatteryStatus.FullChargeCapacity.GetValue();
            output.ID = battery.SmartBatteryStatus.DeviceName.GetValue();
            // Starts as true and is cleared below only when the reconditioning or
            // system-info-charge flag is present. A null condition list skips the check and leaves
            // it true.
            output.IsEvritraBattery = true.ToString();

            if (battery.SmartBatteryStatus.Condition.Value != null)
            {
                // A battery that is reconditioning or whose system info is being charged is not
                // reported as a Evritra battery. The null check above is needed because
                // Condition.Value is read without one further down.
                if (battery.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_IN_RECONDITIONING)
                    || battery.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_SYSINFO_CHG)
                  )
                {
                    output.IsEvritraBattery = false.ToString();
                }
            }

            // The inverse of the non-replaceable flag: a non-replaceable battery is written as
            // "False" and a replaceable one as "True".
            output.IsRemovable = (!battery.SmartBatteryStatusEx.IsNonReplaceableBattery.Value).ToString();
            output.ManufactureDate = ConversionTools.ToString(battery.SmartBatteryStatus.ManufactureDate.Value);
            output.ManufactureName = battery.SmartBatteryStatus.ManufacturerName.Value;
            // Starts as true; only the non-PMW-related flag clears it. The same flag also makes
            // ToCondition return NonEvritra.
            output.OriginalBattery = true.ToString();

            // A non-PMW-related condition marks the battery as not original. This is separate from
            // the IsEvritraBattery flag set above.
            if ((battery.SmartBatteryStatus.Condition.Value != null)
                && battery.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_NON_PMWRELATED)
               )
            {
                output.OriginalBattery = false.ToString();
            }

            output.RemainingCapacity = battery.SmartBatteryStatus.RemainingCapacity.GetValue();
            output.RemainingPercent = battery.SmartBatteryStatus.RemainingPercentage.GetValue();
            output.RemainingTime = battery.SmartBatteryStatus.RemainingTime.GetValue();
            output.SerialNumber = battery.SmartBatteryStatus.SerialNumber.GetValue();
            output.Temperature = battery.SmartBatteryStatus.Temperature.GetValue();
            // Stays true unless IsWarrantyValid holds exactly false.
            output.ValidWarranty = true.ToString();

            if (false == battery.SmartBatteryStatusEx.IsWarrantyValid.Value)
            {
                output.ValidWarranty = false.ToString();
            }

            output.Voltage = battery.SmartBatteryStatus.Voltage.GetValue();
            output.Wattage = battery.SmartBatteryStatus.AcAdapterWattage.GetValue();

            // apparently the battery information doesn't have this
            // information, always put null.
            output.AlertCode = null;
            output.ReturnCode = null;
            output.BatteryWarrantyCode = null;

            // calculate Warranty using WarrantyInfo if it is capable.
            if (battery.SmartBatteryStatus.WarrantyInfo.IsCapable && battery.SmartBatteryStatus.FirstUsedDate.IsCapable)
            {
                // The warranty date is computed from the first-used date, so both readings must be
                // supported before the call. Otherwise Warranty keeps its default, which differs
                // from the explicit nulls set just above.
                output.Warranty = ConversionTools.ToString(battery.SmartBatteryStatus.WarrantyInfo.Value.GetWarrantyDate(battery.SmartBatteryStatus.FirstUsedDate.Value));
            }

            output.BatterySoftwareInstalled = null;
            output.SoftwarePath = null;
            // Stores the whole condition flag set as an integer produced by SmartBatteryStatus.
            // The summary Condition above keeps only the first matching flag, so the two fields
            // carry different detail.
            output.PWMCondition = SmartBatteryStatus.ToConditionInteger(battery.SmartBatteryStatus.Condition.Value).ToString();

            if (battery.SmartBatteryStatus.DeviceChemistry.IsCapable)
            {
                // Converted to the contract chemistry name; codes with no mapping become NA.
                output.DeviceChemistry = ToDeviceChemistry(battery.SmartBatteryStatus.DeviceChemistry.Value);
            }

            output.DesignCapacity = battery.SmartBatteryStatus.DesignCapacity.GetValue();
            output.DesignVoltage = battery.SmartBatteryStatus.DesignVoltage.GetValue();
            output.FirmwareVersion = battery.FirmwareVersion.Version;
            
            return output;
        }
        #endregion BatteryInformation

        #region BatteryStatus Conversion

        /// <summary>
        /// Convert battery information to 'BatteryStatus' object
        /// </summary>
        /// <param name="batt">battery</param>
        /// <returns>BatteryStatus</returns>
        public static BatteryStatus ToBatteryStatus(Evritra.Modern.Portable.Battery.Battery batt)
        {
            BatteryStatus output = new BatteryStatus();
            output.Slot = batt.BatteryNumber;
            // Skips null or empty values, so a reading with no value leaves its key out of
            // SettingList instead of adding an empty setting. It always returns true.
            Func<string, string, bool> AddSettingList = (key, val) =>
            {
                if (!string.IsNullOrEmpty(val))
                {
                    output.SettingList.Add(new Setting(key, val));
                }
                return true;
            };

            // ChargeStatus and BatteryHealth are enum names from ToString, which are never empty,
            // so these two keys are always present. Whether the remaining keys appear depends on
            // the readings.
            AddSettingList("ChargeStatus", ToChargeStatus(batt).ToString());
            AddSettingList("RemainingPercentage", batt.SmartBatteryStatus.RemainingPercentage.GetValue());
            AddSettingList("RemainingTimeinMins", batt.SmartBatteryStatus.RemainingTime.GetValue());
            AddSettingList("BatteryHealth", ToBatteryHealth(batt).ToString());
            AddSettingList("RemainingCapacityinmWh", batt.SmartBatteryStatus.RemainingCapacity.GetValue());
            AddSettingList("ChargeCompletionTimeinMins", batt.SmartBatteryStatus.ChargeCompletionTime.GetValue());
            AddSettingList("FullChargeCapacityinmWh", batt.SmartBatteryStatus.FullChargeCapacity.GetValue());
            AddSettingList("VoltageinmV", batt.SmartBatteryStatus.Voltage.GetValue());
            AddSettingList("WattageinW", batt.SmartBatteryStatus.AcAdapterWattage.GetValue());
            AddSettingList("TemperatureinDegreeC", batt.SmartBatteryStatus.Temperature.GetValue());
            AddSettingList("CurrentinmA", batt.SmartBatteryStatus.Current.GetValue());
            AddSettingList("CycleCount", batt.SmartBatteryStatus.CycleCount.GetValue());

            return output;
        }

        /// <summary>
        /// Convert Gauge reset result to 'BatteryResetStatus' object.
        /// </summary>
        /// <param name="status">gauge reset result</param>
        /// <param name="batt">battery</param>
        /// <returns>BatteryResetStatus</returns>
        public static BatteryResetStatus ToBatteryResetStatus(BatteryGaugeResetStatus status, Evritra.Modern.Portable.Battery.Battery batt)
        {
            BatteryResetStatus output = new BatteryResetStatus();
            output.Slot = batt.BatteryNumber;
            // Unlike the helper in ToBatteryStatus, this adds values even when they are empty.
            // IsResetRunning and BatteryResetState are therefore always present, and a matched
            // date may be an empty string.
            Func<string, string, bool> AddSettingList = (key, val) =>
            {
                output.SettingList.Add(new Setting(key, val));
                return true;
            };
            AddSettingList("IsResetRunning", status.IsRunning.ToString());
            AddSettingList("BatteryResetState", ToBatteryResetState(status).ToString());

            // Only a result whose barcode equals this battery's barcode supplies a time, and the
            // first match ends the search. With no match, BatteryResetDateTime is left out. A
            // match with zero ticks still adds an empty TimeStampString.
            foreach (var result in status.ResetResultList)
            {
                if (result.BarCode == batt.SmartBatteryStatus.BarCodeNumber.Value)
                {
                    AddSettingList("BatteryResetDateTime", result.TimeStampString);
                    break;
                }
            }

            return output;
        }

        /// <summary>
        /// Convert gauage reset result to 'BatteryResetState' 
        /// </summary>
        /// <param name="status">gauge reset result</param>
        /// <returns>BatteryResetState</returns>
        public static BatteryResetState ToBatteryResetState(BatteryGaugeResetStatus status)
        {
            // Any stage not listed also gives PreConditionDischarging, the same as
            // REC_STAGE_PRE_DIS. That stage is also what a fresh ReconditionState holds and what
            // ToReconditionStage returns for unknown numbers.
            switch (status.State.Stage)
            {
                case ReconditionStage.REC_STAGE_CHG:
                    {
                        return BatteryResetState.ResetCharging;
                    }
                case ReconditionStage.REC_STAGE_DISCHG:
                    {
                        return BatteryResetState.ResetDischarging;
                    }
                case ReconditionStage.REC_STAGE_PRE_CHG:
                    {
                        return BatteryResetState.PreConditionCharging;
                    }
                case ReconditionStage.REC_STAGE_PRE_DIS:
                    {
                        return BatteryResetState.PreConditionDischarging;
                    }
                default:
                    {
                        return BatteryResetState.PreConditionDischarging;
                    }
            }
        }

        /// <summary>
        /// Convert battery status to 'ChargeStatus'
        /// </summary>
        /// <param name="batt">battery</param>
        /// <returns>ChargeStatus</returns>
        public static ChargeStatus ToChargeStatus(Evritra.Modern.Portable.Battery.Battery batt)
        {
            var chargeStatus = batt.SmartBatteryStatus.ChargeStatus.Value;
            // The switch value is the offset from CHARGE_STATUS_UNKNOWN, so unknown itself is case
            // 0 and each following raw value is one case higher. For example, the raw value three
            // steps above unknown lands in case 3 and maps to Charging.
            switch ((int)chargeStatus - ((int)Evritra.Modern.Portable.Battery.ChargeStatus.CHARGE_STATUS_UNKNOWN)) // relative to 'unknown' (-2)
            {
                case 0: // equal to 'unknown' (-2)
                    {
                        return ChargeStatus.Unknown;
                    }
                case 1: // -1
                    {
                        return ChargeStatus.Error;
                    }
                case 2: // 0
                    {
                        return ChargeStatus.Discharging;
                    }
                case 3: // 1
                    {
                        return ChargeStatus.Charging;
                    }
                case 4: // 2
                    {
                        // depends on whether AC is attached or not
                        if (batt.SmartBatteryStatus.IsAcAttached.Value)
                        {
                            return ChargeStatus.PowerRetention;
                        }
                        else
                        {
                            return ChargeStatus.Full;
                        }
                    }
                // Raw values below unknown, or more than four steps above it, end here as Error,
                // the same result as case 1.
                default:
                    {
                        return ChargeStatus.Error;
                    }
            }
        }

        /// <summary>
        /// Convert battery status to 'BatteryHealth'
        /// </summary>
        /// <param name="batt">battery</param>
        /// <returns>BatteryHealth</returns>
        public static BatteryHealth ToBatteryHealth(Evritra.Modern.Portable.Battery.Battery batt)
        {
            // A null condition has no flags, as in ToBatteryInformation, and the health decides.
            if (batt.SmartBatteryStatus.Condition.Value != null
                && (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_IN_RECONDITIONING)
                || batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_SYSINFO_CHG)
                || batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_NON_PMWRELATED)))
            {
                return BatteryHealth.NonOptimal;
            }

            // Checked after the flags, so a flagged battery reports NonOptimal even when its
            // charge status is unknown.
            if ((int)batt.SmartBatteryStatus.ChargeStatus.Value == (int)Evritra.Modern.Portable.Battery.ChargeStatus.CHARGE_STATUS_UNKNOWN)
            {
                return BatteryHealth.Unknown;
            }
            // NonOptimal is reached both from the flags above and from a depleted health status.
            // Any health status not listed gives NotPresent.
            switch (batt.SmartBatteryStatus.HealthStatus.Value)
            {
                case Evritra.Modern.Portable.Battery.HealthStatus.BATTERY_STATUS_GOOD:
                    {
                        return BatteryHealth.Good;
                    }
                case Evritra.Modern.Portable.Battery.HealthStatus.BATTERY_STATUS_OVERCHARGED:
                    {
                        return BatteryHealth.OverCharged;
                    }
                case Evritra.Modern.Portable.Battery.HealthStatus.BATTERY_STATUS_DEAD:
                    {
                        return BatteryHealth.Replace;
                    }
                case Evritra.Modern.Portable.Battery.HealthStatus.HEALTH_STATUS_DEPLETED:
                    {
                        return BatteryHealth.NonOptimal;
                    }
                default:
                    {
                        return BatteryHealth.NotPresent;
                    }
            }
        }
        #endregion BatteryStatus

        #region Enumeration Processing

        /// <summary>
        /// Generate csv from Enum 
        /// </summary>
        /// <param name="type">Enumeration type</param>
        /// <returns>csv string</returns>
        public static string EnumToCsv(System.Type type)
        {
            string csv = "";

            // A non-enum type gives the empty string rather than throwing.
            if (type.IsEnum == false)
            {
                return csv;
            }

            // Each name is appended with a comma, so an enum with members A and B first builds
            // "A,B,".
            foreach (string name in type.GetEnumNames())
            {
                csv = csv + name + ",";
            }

            // Trims the final comma, turning "A,B," into "A,B". An enum with no members stays
            // empty.
            csv = csv.TrimEnd(',');
            return csv;
        }
        #endregion Enumeration Processing

        /// <summary>
        /// Maps the portable chemistry code to the contract enum and returns that enum as a string.
        /// Codes that are not listed map to NA, which is also the fallback passed to EnumToString,
        /// so an unlisted code and a failed conversion give the same result.
        /// </summary>
        public static string ToDeviceChemistry(Evritra.Modern.Portable.Battery.DeviceChemistry val)
        {
            DeviceChemistry value = DeviceChemistry.NA;
            switch (val)
            {
                case Evritra.Modern.Portable.Battery.DeviceChemistry.DESIGN_INFO_CHEMISTRY_NILIMH:
                    {
                        value = DeviceChemistry.NiMH;
                        break;
                    }
                case Evritra.Modern.Portable.Battery.DeviceChemistry.DESIGN_INFO_CHEMISTRY_NILION:
                    {
                        value = DeviceChemistry.NiLION;
                        break;
                    }
                case Evritra.Modern.Portable.Battery.DeviceChemistry.DESIGN_INFO_CHEMISTRY_LION:
                    {
                        value = DeviceChemistry.LION;
                        break;
                    }
                case Evritra.Modern.Portable.Battery.DeviceChemistry.DESIGN_INFO_CHEMISTRY_LIPOLY:
                    {
                        value = DeviceChemistry.LiPoly;
                        break;
                    }
                case Evritra.Modern.Portable.Battery.DeviceChemistry.DESIGN_INFO_CHEMISTRY_PBACID:
                    {
                        value = DeviceChemistry.PbAcid;
                        break;
                    }
                default:
                    value = DeviceChemistry.NA;
                    break;
            }

            return ConversionTools.EnumToString<DeviceChemistry>(value, DeviceChemistry.NA);
        }

        /// <summary>
        /// Get condition for battery
        /// </summary>
        /// <param name="batt">battery</param>
        /// <returns>Condition</returns>
        public static Condition ToCondition(Evritra.Modern.Portable.Battery.Battery batt)
        {
            // Any exception is caught and ends as Error. This includes the case where a null
            // condition list reaches the Contains calls below.
            try
            {
                // An unknown charge status comes before every flag, so it gives Unknown even for a
                // flagged battery.
                if (batt.SmartBatteryStatus.ChargeStatus.Value == Evritra.Modern.Portable.Battery.ChargeStatus.CHARGE_STATUS_UNKNOWN)
                {
                    return Condition.Unknown;
                }

                // Flags are tested in this fixed order and the first one present decides. For
                // example, a battery flagged both reconditioning and dead reports InDurability.
                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_NON_PMWRELATED))
                {
                    return Condition.NonEvritra;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_DATA_INVALID))
                {
                    return Condition.DataInvalid;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_IN_RECONDITIONING))
                {
                    return Condition.InDurability;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_OVER_TEMP))
                {
                    return Condition.OverTemp;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_CHARGE_SUSPEND))
                {
                    return Condition.ChargeSuspended;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_DEAD))
                {
                    return Condition.Dead;
                }

                // The system-info-charge flag maps to Full here, while ToBatteryHealth treats the
                // same flag as NonOptimal.
                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_SYSINFO_CHG))
                {
                    return Condition.Full;
                }

                if (batt.SmartBatteryStatus.Condition.Value.Contains(Evritra.Modern.Portable.Battery.BatteryCondition.BATTERY_CHARGABLE))
                {
                    return Condition.Discharging;
                }

                // Reached only when none of the flags above matched. Every flag that
                // ToBatteryHealth checks is among them, so its health status decides the result
                // here.
                switch (ToBatteryHealth(batt))
                {
                    case BatteryHealth.Good:
                        {
                            return Condition.Normal;
                        }
                    case BatteryHealth.OverCharged:
                        {
                            return Condition.OverCharged;
                        }
                    case BatteryHealth.Replace:
                        {
                            return Condition.Replace;
                        }
                    case BatteryHealth.NonOptimal:
                        {
                            return Condition.Deplebated;
                        }
                    case BatteryHealth.NotPresent:
                        {
                            return Condition.NotPresent;
                        }
                    case BatteryHealth.Unknown:
                        {
                            return Condition.Unknown;
                        }
                    default:
                        {
                            return Condition.Error;
                        }
                }
            }
            catch (System.Exception)
            { }

            return Condition.Error;
        }
    }
}

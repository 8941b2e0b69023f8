/*
 * Reads one battery slot from the native power manager into a PwrMgrBatteryData on the stack and
 * turns it into portable values. Each reading sits in Values at its PwrMgrReading index, with a
 * matching capability bit in Capable. Reading pairs the two, Number and ToDate are common
 * converters for it, and Text takes a fixed-size ANSI field out of Texts. Every query makes its
 * own GetBatteryData call, so two queries can see different readings. Charge thresholds are
 * written back through DotNetRuntime.SetChargeThreshold, and ReleasePowerManager frees the native
 * manager that all of these use.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Evritra.Modern.Portable.Battery;

namespace Native
{
    /// <summary>
    /// The slot queries: a slot's raw readings from the power manager, turned into the portable
    /// battery values through DataConverter.
    /// </summary>
    public partial class BtDataInterface
    {
        /// <summary>
        /// An empty slot, or one the power manager doesn't know, gives a battery that is not
        /// installed.
        /// </summary>
        public unsafe Battery QueryBattery(int slotNumber)
        {
            PwrMgrBatteryData data;
            Battery battery = new Battery() { BatteryNumber = slotNumber };
            // GetBatteryData returns 0 on failure, and the || then skips the Installed check, so
            // data is never read when it was not filled.
            if (DotNetRuntime.GetBatteryData(mPowerManager, slotNumber, &data) == 0 || data.Installed == 0)
            {
                return battery;
            }
            battery.IsInstalled = true;

            // The raw condition bits are kept apart because the health conversion needs them next
            // to the health value.
            uint condition = data.Values[(int)PwrMgrReading.Condition];
            SmartBatteryStatus status = battery.SmartBatteryStatus;
            status.ChargeStatus = Reading(&data, PwrMgrReading.ChargeStatus, DataConverter.ToChargeStatus);
            status.IsAcAttached = Reading(&data, PwrMgrReading.AcAttached, (value, capable) => DataConverter.ToBoolean((int)value));
            status.DeviceChemistry = Reading(&data, PwrMgrReading.Chemistry, DataConverter.ToDeviceChemistry);
            status.HealthStatus = Reading(&data, PwrMgrReading.Health,
                (value, capable) => DataConverter.ToHealthStatus(value, condition, capable));
            // Every BatteryCondition member whose bits overlap the value is listed. If the members
            // were 1, 2 and 4, a value of 5 would give the first and third. A member whose value
            // is 0 can never be listed.
            status.Condition = Reading(&data, PwrMgrReading.Condition, (value, capable) =>
                Enum.GetValues(typeof(BatteryCondition)).Cast<BatteryCondition>().Where(flag => (value & (uint)flag) != 0u).ToList());
            status.RemainingPercentage = Number(&data, PwrMgrReading.RemainingPercentage);
            status.RemainingCapacity = Number(&data, PwrMgrReading.RemainingCapacity);
            status.FullChargeCapacity = Number(&data, PwrMgrReading.FullChargeCapacity);
            status.DesignCapacity = Number(&data, PwrMgrReading.DesignCapacity);
            status.Voltage = Number(&data, PwrMgrReading.Voltage);
            status.DesignVoltage = Number(&data, PwrMgrReading.DesignVoltage);
            status.Current = Number(&data, PwrMgrReading.Current);
            status.Temperature = Number(&data, PwrMgrReading.Temperature);
            status.CycleCount = Number(&data, PwrMgrReading.CycleCount);
            status.AcAdapterWattage = Number(&data, PwrMgrReading.AcAdapterWattage);
            status.RemainingTime = Reading(&data, PwrMgrReading.RemainingTime, (value, capable) => DataConverter.ToTimeSpan(value));
            status.ChargeCompletionTime = Reading(&data, PwrMgrReading.ChargeCompletionTime, (value, capable) => DataConverter.ToTimeSpan(value));
            status.ManufactureDate = Reading(&data, PwrMgrReading.ManufactureDate, ToDate);
            status.FirstUsedDate = Reading(&data, PwrMgrReading.FirstUsedDate, ToDate);
            status.WarrantyInfo = Reading(&data, PwrMgrReading.WarrantyMonths, (value, capable) => new Warranty() { Months = (int)value });
            status.BarCodeNumber = Text(&data, PwrMgrText.BarCode);
            status.DeviceName = Text(&data, PwrMgrText.DeviceName);
            status.ManufacturerName = Text(&data, PwrMgrText.Manufacturer);
            status.SerialNumber = Text(&data, PwrMgrText.SerialNumber);

            SmartBatteryStatusEx statusEx = battery.SmartBatteryStatusEx;
            statusEx.IsNonReplaceableBattery = Reading(&data, PwrMgrReading.NonReplaceable, (value, capable) => DataConverter.ToBoolean((int)value));
            statusEx.IsWarrantyValid = Reading(&data, PwrMgrReading.WarrantyValid, (value, capable) => DataConverter.ToBoolean((int)value));
            statusEx.ACSourceInfo = Reading(&data, PwrMgrReading.AcSource, (value, capable) => DataConverter.ToACSourceInfo(value));
            // Only the text is kept here, so an empty firmware field gives an empty version with
            // no capability flag.
            battery.FirmwareVersion.Version = Text(&data, PwrMgrText.FirmwareVersion).Value;
            return battery;
        }

        /// <summary>
        /// Marshals the bool as a single byte when it is returned to native code.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool QueryBatteryGaugeResetCapability(int slotNumber)
        {
            PwrMgrBatteryData data;
            // False when the read fails or the slot is empty. Otherwise the raw gauge-reset value
            // alone decides, without its Capable bit.
            return DotNetRuntime.GetBatteryData(mPowerManager, slotNumber, &data) != 0 && data.Installed != 0
                && DataConverter.ToBoolean((int)data.Values[(int)PwrMgrReading.GaugeReset]);
        }

        /// <summary>
        /// Null for an empty slot; a battery without thresholds gives one that is not capable.
        /// </summary>
        public unsafe ChargeThreshold QueryChargeThreshold(int slotNumber)
        {
            PwrMgrBatteryData data;
            // Same guard as QueryBattery: a failed read or an empty slot returns before data is
            // used.
            if (DotNetRuntime.GetBatteryData(mPowerManager, slotNumber, &data) == 0 || data.Installed == 0)
            {
                return null;
            }
            // The identity converter lets Reading supply ThresholdStart's capability bit. The
            // enabled flag, start value and stop value are taken raw, even when that bit is 0.
            return new ChargeThreshold()
            {
                SlotNumber = slotNumber,
                IsCapable = Reading(&data, PwrMgrReading.ThresholdStart, (value, capable) => value).IsCapable,
                IsEnabled = DataConverter.ToBoolean((int)data.Values[(int)PwrMgrReading.ThresholdEnabled]),
                StartValue = (int)data.Values[(int)PwrMgrReading.ThresholdStart],
                StopValue = (int)data.Values[(int)PwrMgrReading.ThresholdStop]
            };
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool SetChargeThreshold(ChargeThreshold input)
        {
            // Enabled goes down as 1 or 0. The int values are cast to uint, so a StartValue of -1
            // would arrive as 4294967295. Any nonzero native result counts as success.
            return DotNetRuntime.SetChargeThreshold(mPowerManager, input.SlotNumber, input.IsEnabled ? 1 : 0,
                (uint)input.StartValue, (uint)input.StopValue) != 0;
        }

        private unsafe void ReleasePowerManager()
        {
            // Setting the field to null after the delete makes a second call do nothing.
            if (mPowerManager != null)
            {
                DotNetRuntime.@delete(mPowerManager, 728u);
                mPowerManager = null;
            }
        }

        private static unsafe SmartBatteryValue<T> Reading<T>(PwrMgrBatteryData* data, PwrMgrReading reading, Func<uint, int, T> convert)
        {
            // The capability bit sits at the reading's own index. For a reading with index 3 and
            // Capable 0b1010, (0b1010 >> 3) & 1 gives 1.
            int capable = (int)((data->Capable >> (int)reading) & 1u);
            return new SmartBatteryValue<T>() { Value = convert(data->Values[(int)reading], capable), IsCapable = DataConverter.ToBoolean(capable) };
        }

        private static unsafe SmartBatteryValue<int> Number(PwrMgrBatteryData* data, PwrMgrReading reading)
        {
            // In the default unchecked context a reading of 0xFFFFFF9C becomes -100 here, so
            // values above int.MaxValue turn negative.
            return Reading(data, reading, (value, capable) => (int)value);
        }

        private static unsafe SmartBatteryValue<string> Text(PwrMgrBatteryData* data, PwrMgrText field)
        {
            // Each field starts at its index times TextSize. new string(sbyte*) reads up to the
            // first NUL byte in the system ANSI code page, so a field without a NUL inside its
            // TextSize bytes runs on into the next field.
            string text = new string((sbyte*)data->Texts + (int)field * PwrMgrBatteryData.TextSize);
            return new SmartBatteryValue<string>() { Value = text, IsCapable = text.Length > 0 };
        }

        /// <summary>A date the firmware gives as yyyymmdd; MinValue when not reported.</summary>
        private static DateTime ToDate(uint value, int capable)
        {
            // For example, 20190315 gives year 20190315 / 10000 = 2019, month 201903 % 100 = 3 and
            // day 15. A capable reading that is not a valid date, such as 0, makes the DateTime
            // constructor throw, and with it the whole query.
            return capable == 0 ? DateTime.MinValue : new DateTime((int)(value / 10000), (int)(value / 100 % 100), (int)(value % 100));
        }
    }
}

/*
 * Reads battery gauge-reset progress and per-battery results from the local machine registry, and
 * sends gauge-reset commands over a named pipe. GetBatteryGaugeResetResult builds a
 * BatteryGaugeResetStatus from the shared ReconditionState key. For an installed battery with a
 * barcode, it also reads that barcode's data key. Commands are packed into four bytes by
 * GaugeResetArgs.ToBytes and written to a pipe named after the current user. Integers read from
 * the registry are mapped onto enums through ToEnumValue, which falls back to a default for any
 * value that matches no member.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using TimeSpan = System.TimeSpan;

namespace Evritra.Modern.Plugins.Battery.Think
{
    /// <summary>
    /// Recondition state
    /// </summary>
    public class ReconditionState
    {
        public bool IsRunning
        {
            get; set;
        }

        public int BatterySlotNumber
        {
            get; set;
        }

        public ReconditionStage Stage
        {
            get; set;
        }

        public int StageNumber
        {
            get; set;
        }

        /// <summary>
        /// The defaults describe an idle reset: not running, slot 0, pre-discharge stage, stage
        /// number 0.
        /// </summary>
        public ReconditionState()
        {
            IsRunning = false;
            BatterySlotNumber = 0;
            Stage = ReconditionStage.REC_STAGE_PRE_DIS;
            StageNumber = 0;
        }
    }

    /// <summary>
    /// Recondition log result
    /// </summary>
    public class ResetResult
    {
        public ReconditionError Error
        {
            get; set;
        }

        public bool IsValidLog
        {
            get; set;
        }

        public UInt32 TicksHigh
        {
            get; set;
        }

        public UInt32 TicksLow
        {
            get; set;
        }

        public string BarCode
        {
            get; set;
        }

        public string TimeStampString
        {
            get
            {
                // Zero ticks mean no timestamp was read, so the string is empty rather than the
                // converted zero FILETIME.
                if (TicksHigh == 0 && TicksLow == 0)
                {
                    return string.Empty;
                }

                // DateTime.ToString uses the current culture's format, so the text can differ
                // between machines.
                return ToTimeStamp(TicksHigh, TicksLow).ToString();
            }
        }

        public ResetResult(string barcode)
        {
            // Starts as an unexpected error with an invalid log; GetResetResult overwrites these
            // from the registry when the values can be read.
            Error = ReconditionError.REC_ERROR_UNEXPECTED;
            IsValidLog = false;
            TicksHigh = 0;
            TicksLow = 0;
            BarCode = barcode;
        }

        public static DateTime ToTimeStamp(UInt32 tickHigh, UInt32 tickLow)
        {
            // Joins the two 32-bit halves into one 64-bit FILETIME count of 100-nanosecond ticks
            // and converts it to local time. For example, high 1 and low 5 give 4294967301 ticks.
            return DateTime.FromFileTime(((long)tickHigh << 32) + tickLow);
        }
    }

    /// <summary>
    /// Gauge reset result of all batteries
    /// </summary>
    public class BatteryGaugeResetStatus
    {
        public ReconditionState State
        {
            get; set;
        }

        public List<ResetResult> ResetResultList
        {
            get; set;
        }

        public bool IsRunning
        {
            get
            {
                // Reads through State, so State must not be null. The constructor sets it, but the
                // public setter can replace it.
                return State.IsRunning;
            }
        }

        public int BatteryNumber
        {
            get
            {
                return State.BatterySlotNumber;
            }
        }

        public BatteryGaugeResetStatus()
        {
            State = new ReconditionState();
            ResetResultList = new List<ResetResult>();
        }
    }

    /// <summary>
    /// Gauge reset command arguments
    /// </summary>
    public class GaugeResetArgs
    {
        public int BatteryNumber
        {
            get; set;
        }

        public GaugeResetCommand Command
        {
            get; set;
        }

        public GaugeResetArgs()
        {
            BatteryNumber = 0;
            Command = GaugeResetCommand.Stop;
        }
        /// <summary>
        /// Convert to byte array which will be passed to gauge reset service component
        /// </summary>
        /// <returns>byte array</returns>
        public byte[] ToBytes()
        {
            // The command goes in bits 8 to 15 and the battery number in the low four bits, and
            // BitConverter writes the int in machine byte order. For example, command value 1 with
            // battery 2 gives 0x102, which is bytes 02 01 00 00 on a little-endian machine.
            // Battery 17 keeps only 1, and command bits above bit 15 are masked away.
            return BitConverter.GetBytes((((int)Command << 8) & 0xFFF0) + (BatteryNumber & 0x0F));
        }
    }

    public class GaugeResetTool
    {
        public static readonly string LSP_RECONDITION_PIPE = "\\\\.\\pipe\\ReconditionPipe";
        public static readonly string PipeBaseName = "ReconditionPipe";
        public static readonly string PWRMGR_PRODUCT_KEY = @"SOFTWARE\Evritra\PWRMGRV";

        public static readonly string PWRMGR_LSP_RECONDITION_STATE_KEY = PWRMGR_PRODUCT_KEY + @"\ConfKeys\Data\ReconditionState";
        /// <summary>
        /// Per-battery results live under this key followed by the battery barcode; the reset state
        /// lives under the ReconditionState key defined above.
        /// </summary>
        public static readonly string RegistryKeyData = @"SOFTWARE\Evritra\PWRMGRV\ConfKeys\Data\";
        public static readonly string PWRMGR_REG_REC_ERROR = "ReconditionError";
        public static readonly string PWRMGR_REG_REC_TIMESTAMP_HIGH = "TimeStampHigh";
        public static readonly string PWRMGR_REG_REC_TIMESTAMP_LOW = "TimeStampLow";

        public static readonly string PWRMGR_REG_RECOND_BATTERY = "Battery";
        public static readonly string PWRMGR_REG_RECOND_STAGE = "Stage";
        public static readonly string PWRMGR_REG_RECOND_STAGE_NUM = "StageNum";


        /// <summary>
        /// Get reset gauge result of specific battery
        /// </summary>
        /// <param name="batteryNumber">battery number</param>
        /// <param name="mBatteryInterface">battery interface wrapper</param>
        /// <returns>battery number result</returns>
        public static BatteryGaugeResetStatus GetBatteryGaugeResetResult(int batteryNumber, Native.BatteryInterface mBatteryInterface)
        {
            BatteryGaugeResetStatus status = new BatteryGaugeResetStatus();

            // The state is read before the number check, so an invalid battery number still gets a
            // state, but with an empty result list.
            status.State = GetReconditionState(batteryNumber);

            if (false == IsValidBatteryNumber(batteryNumber))
            {
                return status;
            }

            // A null result, which comes from an invalid number, an uninstalled battery or a
            // missing barcode, leaves the list empty.
            ResetResult result = GetResetResult(batteryNumber,mBatteryInterface);
            if (null != result)
            {
                status.ResetResultList.Add(result);
            }

            return status;
        }

        private static ResetResult GetResetResult(int batteryNumber, Native.BatteryInterface mBatteryInterface)
        {
            if (false == IsValidBatteryNumber(batteryNumber))
            {
                return null;
            }

            Evritra.Modern.Portable.Battery.Battery batt = mBatteryInterface.QueryBattery(batteryNumber);
            // Added battery check with Installed flag
            if (batt.IsInstalled == false || batt.SmartBatteryStatus == null || batt.SmartBatteryStatus.BarCodeNumber == null
                || string.IsNullOrEmpty(batt.SmartBatteryStatus.BarCodeNumber.Value))
            {
                return null;
            }

            ResetResult result = new ResetResult(batt.SmartBatteryStatus.BarCodeNumber.Value);
            int val = 0;
            // The barcode becomes a subkey name, so barcode X1 reads the values under the data key
            // plus "X1\".
            string PWRMGR_LSP_DATA_KEY = RegistryKeyData + batt.SmartBatteryStatus.BarCodeNumber.Value;
            // A parsable error value marks the log valid. A missing value comes back as null from
            // GetString, fails to parse, and keeps the constructor defaults.
            if (int.TryParse(RegistryInterface.GetString(PWRMGR_LSP_DATA_KEY + "\\", PWRMGR_REG_REC_ERROR), out val))
            {
                result.Error = ToReconditionError(val);
                result.IsValidLog = true;
            }

            string high = RegistryInterface.GetString(PWRMGR_LSP_DATA_KEY + "\\", PWRMGR_REG_REC_TIMESTAMP_HIGH);
            string low = RegistryInterface.GetString(PWRMGR_LSP_DATA_KEY + "\\", PWRMGR_REG_REC_TIMESTAMP_LOW);
            int vLow = 0, vHigh = 0;
            // Both halves must parse. Otherwise the log is marked invalid even when the error
            // value was read, and the ticks stay zero, so TimeStampString is empty.
            if (int.TryParse(high, out vHigh) && int.TryParse(low, out vLow))
            {
                if (result.IsValidLog)
                {
                    result.IsValidLog = true;
                }

                // The casts reinterpret the signed parse result, so a stored -1 becomes
                // 4294967295.
                result.TicksHigh = (UInt32)vHigh;
                result.TicksLow = (UInt32)vLow;
            }
            else
            {
                result.IsValidLog = false;
            }

            return result;
        }

        /// <summary>
        /// Send gauage reset command through ReconditionPipe.
        /// </summary>
        /// <param name="args">Gauge reset command arguments</param>
        /// <returns>command result</returns>
        public static bool SendGaugeResetCommand(GaugeResetArgs args)
        {
            // The pipe name ends with the current user's name, so only a server listening under
            // that exact name receives the command.
            var userName = Environment.UserName; //use logged user!
            string pipeName = PipeBaseName + userName;
            int waitMilliseconds = 2000;
            NamedPipeClientStream pipe = new NamedPipeClientStream(
                            ".",
                            pipeName,
                            PipeAccessRights.Write,
                            PipeOptions.None,
                            TokenImpersonationLevel.None,
                            HandleInheritability.None);

            try
            {
                // Waits up to 2000 ms for the server. A timeout or write failure throws to the
                // caller after the finally block closes the pipe, so the method returns true only
                // when the bytes were written.
                pipe.Connect(waitMilliseconds);

                byte[] bytes = args.ToBytes();
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
            finally
            {
                // The pipe is closed also when Connect or Write throws.
                pipe.Close();
            }

            return true;
        }

        /// <summary>
        /// get recondition state
        /// </summary>
        /// <returns>recondition state</returns>
        private static ReconditionState GetReconditionState(int battno)
        {
            // Each value is read as a string under the shared ReconditionState key and comes back
            // as null when missing.
            Func<string, string> GetKeyValue = (valueName) =>
            {
                return RegistryInterface.GetString(PWRMGR_LSP_RECONDITION_STATE_KEY + "\\", valueName);
            };
            ReconditionState result = new ReconditionState();

            result.BatterySlotNumber = battno;
            string battery = GetKeyValue(PWRMGR_REG_RECOND_BATTERY);
            int number = 0;
            // A missing or unparsable battery value still goes on to read the stage and stage
            // number, with IsRunning false. A different battery's number returns the defaults at
            // once, so that battery's stage is never reported for this slot.
            if (false == int.TryParse(battery, out number))
            {
                result.IsRunning = false;
            }
            else if (number == battno)
            {
                result.IsRunning = true;
            }
            else
            {
                return result;
            }

            string stage = GetKeyValue(PWRMGR_REG_RECOND_STAGE);
            number = 0;
            // Stage keeps REC_STAGE_PRE_DIS when the value is missing or unparsable, and
            // ToReconditionStage also maps unknown numbers to it.
            if (int.TryParse(stage, out number))
            {
                result.Stage = ToReconditionStage(number);
            }

            string stageNumber = GetKeyValue(PWRMGR_REG_RECOND_STAGE_NUM);
            number = 0;
            if (false == int.TryParse(stageNumber, out number))
            {
                result.StageNumber = 0;
            }
            else
            {
                result.StageNumber = number;
            }

            return result;
        }

        /// <summary>
        /// Convert int value to stage
        /// </summary>
        /// <param name="stage">int value</param>
        /// <returns>enum value</returns>
        public static ReconditionStage ToReconditionStage(int stage)
        {
            return ToEnumValue<ReconditionStage>(stage, ReconditionStage.REC_STAGE_PRE_DIS);
        }

        /// <summary>
        /// convert int value to 'ReconditionError'
        /// </summary>
        /// <param name="error">int value</param>
        /// <returns>enum value</returns>
        public static ReconditionError ToReconditionError(int error)
        {
            return ToEnumValue<ReconditionError>(error, ReconditionError.REC_ERROR_UNEXPECTED);
        }

        /// <summary>
        /// check whether battery number is valid
        /// </summary>
        /// <param name="battno">battery number</param>
        /// <returns></returns>
        public static bool IsValidBatteryNumber(int battno)
        {
            // A number is valid when it equals a BatteryNumber member other than Invalid.
            if (BatteryNumber.Invalid != ToEnumValue<BatteryNumber>(battno, BatteryNumber.Invalid))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compare input value to enum values and return matched enum value or default.
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="input">int input to be compared.</param>
        /// <param name="defaultValue">default value</param>
        /// <returns></returns>
        public static T ToEnumValue<T>(int input, T defaultValue)
        {
            if (false == typeof(T).IsEnum)
            {
                return defaultValue;
            }

            // A linear scan over the members. The unboxing cast to int expects an enum whose
            // underlying type is int. If two members share a value, the first one returned by
            // GetEnumValues wins.
            foreach (var value in typeof(T).GetEnumValues())
            {
                if (input == (int)value)
                {
                    return (T)value;
                }
            }

            return defaultValue;
        }
    }
}

/*
 * Turns raw unsigned codes and integer capability flags into the battery library's enums,
 * durations and booleans. Each method matches exact values and maps anything else to an Unknown,
 * None or NotConnect result.
 */
using System;
using System.Runtime.InteropServices;

using Evritra.Modern.Portable.Battery;

namespace Native
{
    internal class DataConverter
    {
        public static ChargeStatus ToChargeStatus(uint status, int isCapable)
        {
            // A zero capability flag short-circuits to Unknown regardless of the status code.
            if (isCapable == 0)
            {
                return ChargeStatus.Unknown;
            }
            switch (status)
            {
            case 0u:
                return ChargeStatus.Idle;
            case 1u:
                return ChargeStatus.Discharging;
            case 2u:
                return ChargeStatus.Charging;
            default:
                return ChargeStatus.Unknown;
            }
        }

        public static DeviceChemistry ToDeviceChemistry(uint chemistry, int isCapable)
        {
            if (isCapable == 0)
            {
                return DeviceChemistry.Unknown;
            }
            // Codes must match exactly, so a combined value such as 257 falls through to Unknown.
            switch (chemistry)
            {
            case 256u:
                return DeviceChemistry.LithiumIon;
            case 1u:
                return DeviceChemistry.NiCd;
            case 16u:
                return DeviceChemistry.LeadAcid;
            case 4096u:
                return DeviceChemistry.NiMh;
            case 65536u:
                return DeviceChemistry.NiZn;
            default:
                return DeviceChemistry.Unknown;
            }
        }

        public static HealthStatus ToHealthStatus(uint status, uint batteryCondition, int isCapable)
        {
            if (isCapable == 0)
            {
                return HealthStatus.Unknown;
            }
            HealthStatus result;
            // Bit 16 of the condition takes precedence over the status code: status 0 with
            // condition 17 gives InUse, not Good.
            if ((batteryCondition & 16u) != 0u)
            {
                result = HealthStatus.InUse;
            }
            else
            {
                switch (status)
                {
                case 20u:
                    result = HealthStatus.InUse;
                    break;
                case 0u:
                    result = HealthStatus.Good;
                    break;
                case 10u:
                    result = HealthStatus.Prefailed;
                    break;
                default:
                    result = HealthStatus.Unknown;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// The uint widens to double for FromMinutes, so 90 gives a span of one and a half hours.
        /// </summary>
        public static TimeSpan ToTimeSpan(uint minutes)
        {
            return TimeSpan.FromMinutes(minutes);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool ToBoolean(int value)
        {
            return value != 0;
        }

        /// <summary>
        /// This method takes no capability flag, and any unmatched code, including 0, gives None.
        /// </summary>
        public static ControllerType ToControllerType(uint controller)
        {
            switch (controller)
            {
            case 1u:
                return ControllerType.Primary;
            case 16u:
                return ControllerType.Mutiple;
            case 256u:
                return ControllerType.Secondary;
            default:
                return ControllerType.None;
            }
        }

        public static ACSourceInfo ToACSourceInfo(uint source)
        {
            // Only exactly 1 counts as connected; 0, 2 or any other value gives NotConnect.
            if (source != 1u)
            {
                return ACSourceInfo.NotConnect;
            }
            return ACSourceInfo.Connected;
        }
    }
}

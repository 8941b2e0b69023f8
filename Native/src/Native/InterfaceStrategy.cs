/*
 * Declares the per-slot battery queries and the threshold setter that a battery backend implements
 * for BatteryInterface to forward to. The boolean results marshal as one byte.
 */
using System.Runtime.InteropServices;

using Evritra.Modern.Portable.Battery;

namespace Native
{
    public interface InterfaceStrategy
    {
        Battery QueryBattery(int slotNumber);

        SmartBatteryStatus QueryBatteryStatus(int slotNumber);

        SmartBatteryStatusEx QueryBatteryStatusEx(int slotNumber);

        FirmwareVersion QueryFirmwareVersion(int slotNumber);

        [return: MarshalAs(UnmanagedType.U1)]
        bool QueryBatteryGaugeResetCapability(int slotNumber);

        ChargeThreshold QueryChargeThreshold(int slotNumber);

        [return: MarshalAs(UnmanagedType.U1)]
        bool SetChargeThreshold(ChargeThreshold input);
    }
}

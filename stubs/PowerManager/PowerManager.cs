// Stand-in for the power manager's native layer over the battery firmware (a device): the CPwrMgrCtrl
// controller and the runtime functions the battery layer (Native) calls on it. The controller's block
// holds each slot's raw readings, taken from the key=value file that EVRITRA_BATTERY_FILE names
// (README); without one no battery is installed. A threshold write changes the block, so the next
// read returns it.
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>The numeric readings of a slot, in the firmware's raw codes and units.</summary>
public enum PwrMgrReading
{
    ChargeStatus, AcAttached, Chemistry, Health, Condition, RemainingPercentage, RemainingCapacity,
    FullChargeCapacity, DesignCapacity, Voltage, DesignVoltage, Current, Temperature, CycleCount,
    RemainingTime, ChargeCompletionTime, AcAdapterWattage, ManufactureDate, FirstUsedDate,
    WarrantyMonths, WarrantyValid, NonReplaceable, AcSource, GaugeReset, ThresholdEnabled,
    ThresholdStart, ThresholdStop, Count
}

/// <summary>The text readings of a slot.</summary>
public enum PwrMgrText
{
    BarCode, DeviceName, Manufacturer, SerialNumber, FirmwareVersion, Count
}

/// <summary>A slot's raw readings: a value per reading, a bit in Capable for each one reported.</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct PwrMgrBatteryData
{
    public const int TextSize = 24;

    public int Installed;
    public uint Capable;
    public fixed uint Values[(int)PwrMgrReading.Count];
    public fixed byte Texts[(int)PwrMgrText.Count * TextSize];
}

[StructLayout(LayoutKind.Sequential, Size = 728)]
public struct CPwrMgrCtrl
{
    public PwrMgrBatteryData Slot1;
    public PwrMgrBatteryData Slot2;
}

public static unsafe class DotNetRuntime
{
    public const string FileVariable = "EVRITRA_BATTERY_FILE";

    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void @delete(void* block, uint size)
    {
        Marshal.FreeHGlobal((IntPtr)block);
    }

    public static CPwrMgrCtrl* ConstructPowerManager(CPwrMgrCtrl* manager)
    {
        for (int i = 0; i < sizeof(CPwrMgrCtrl); i++)
        {
            ((byte*)manager)[i] = 0;
        }
        return manager;
    }

    /// <summary>Reads the file's "slot.Name=value" lines (a line starting with # is a comment) into the slots.</summary>
    public static void InitializePowerManager(CPwrMgrCtrl* manager)
    {
        string path = Environment.GetEnvironmentVariable(FileVariable);
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(path))
        {
            string text = line.Trim();
            int dot = text.IndexOf('.');
            int equals = text.IndexOf('=');
            if (text.Length == 0 || text.StartsWith("#"))
            {
                continue;
            }
            int slotNumber;
            PwrMgrBatteryData* slot = dot > 0 && equals > dot && int.TryParse(text.Substring(0, dot), out slotNumber)
                ? Slot(manager, slotNumber) : null;
            string name = slot == null ? null : text.Substring(dot + 1, equals - dot - 1).Trim();
            string value = text.Substring(equals + 1).Trim();
            PwrMgrReading reading;
            PwrMgrText field;
            if (name != null && Enum.TryParse(name, true, out reading) && reading != PwrMgrReading.Count)
            {
                slot->Values[(int)reading] = unchecked((uint)long.Parse(value));
                slot->Capable |= 1u << (int)reading;
            }
            else if (name != null && Enum.TryParse(name, true, out field) && field != PwrMgrText.Count)
            {
                byte* target = slot->Texts + (int)field * PwrMgrBatteryData.TextSize;
                for (int i = 0; i < PwrMgrBatteryData.TextSize; i++)
                {
                    target[i] = i < value.Length && i < PwrMgrBatteryData.TextSize - 1 ? (byte)value[i] : (byte)0;
                }
            }
            else
            {
                throw new FormatException(FileVariable + " " + path + ": not slot.Name=value: " + line);
            }
            slot->Installed = 1;
        }
    }

    /// <summary>Copies a slot's readings; 0 when there is no such slot.</summary>
    public static int GetBatteryData(CPwrMgrCtrl* manager, int slotNumber, PwrMgrBatteryData* data)
    {
        PwrMgrBatteryData* slot = Slot(manager, slotNumber);
        if (slot == null)
        {
            return 0;
        }
        *data = *slot;
        return 1;
    }

    /// <summary>Sets a slot's charge threshold; 0 when the slot is empty or has no threshold.</summary>
    public static int SetChargeThreshold(CPwrMgrCtrl* manager, int slotNumber, int enabled, uint start, uint stop)
    {
        PwrMgrBatteryData* slot = Slot(manager, slotNumber);
        uint threshold = 1u << (int)PwrMgrReading.ThresholdStart;
        if (slot == null || slot->Installed == 0 || (slot->Capable & threshold) == 0)
        {
            return 0;
        }
        slot->Values[(int)PwrMgrReading.ThresholdEnabled] = (uint)enabled;
        slot->Values[(int)PwrMgrReading.ThresholdStart] = start;
        slot->Values[(int)PwrMgrReading.ThresholdStop] = stop;
        return 1;
    }

    public static void __ExceptionPtrCopy(void* target, void* source)
    {
        *(long*)target = *(long*)source;
    }

    public static void __ExceptionPtrDestroy(void* target)
    {
        *(long*)target = 0;
    }

    private static PwrMgrBatteryData* Slot(CPwrMgrCtrl* manager, int slotNumber)
    {
        return slotNumber == 1 ? &manager->Slot1 : slotNumber == 2 ? &manager->Slot2 : null;
    }
}

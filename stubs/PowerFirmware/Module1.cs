// Stand-in for Module1, the native half of the Power plug-in over the machine's power firmware.
// Each feature is one object in native memory holding 4-byte ints at the byte offsets ContractResponder
// names (4, 8, 16, 20, 24, 28, and 32 for a value). They start from the key=value file that the
// environment variable EVRITRA_POWER_FIRMWARE names, read again when that name changes: lines
// "<Object>.<offset>=<int>" (Object is a the... member's name without "the", e.g. CoolQuietMode.4=1)
// and "NLSSimulateMode=<int>". Without a file every int is 0. What Write stores, the next read sees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

public static unsafe class Module1
{
    private const int ObjectSize = 36;
    private static readonly object Lock = new object();
    private static readonly Dictionary<string, IntPtr> Objects = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
    private static string _file = "";
    private static int _simulateMode;

    public static void* theCoolQuietMode() { return Find("CoolQuietMode"); }
    public static void* theCoolQuietModeForTablet() { return Find("CoolQuietModeForTablet"); }
    public static void* theDynamicCpuControl() { return Find("DynamicCpuControl"); }
    public static void* theExtremeBatteryLife() { return Find("ExtremeBatteryLife"); }
    public static void* the30DayStandby() { return Find("30DayStandby"); }
    public static void* theEasyResume() { return Find("EasyResume"); }
    public static void* theCoolMode() { return Find("CoolMode"); }
    public static void* theACAdapterInformation() { return Find("ACAdapterInformation"); }
    public static void* theAirplanePowerMode() { return Find("AirplanePowerMode"); }
    public static void* theAlwaysOnUSB() { return Find("AlwaysOnUSB"); }
    public static void* theDualFanStatus() { return Find("DualFanStatus"); }
    public static void* theSmartHibernation() { return Find("SmartHibernation"); }

    public static int GetNLSSimulateMode()
    {
        lock (Lock)
        {
            Load();
            return _simulateMode;
        }
    }

    /// <summary>The state is kept in the object itself, so there is nothing to read again.</summary>
    public static void rq(void* pObject)
    {
    }

    public static int sc(void* pObject) { return Read(pObject, 28); }
    public static int ss(void* pObject) { return Read(pObject, 24); }
    public static int sk(void* pObject) { return Read(pObject, 4); }

    public static void Write(void* pObject, int offset, int value)
    {
        *(int*)((byte*)pObject + offset) = value;
    }

    public static void re(void* target, void* source) { *(int*)target = *(int*)source; }
    public static void rd(void* value) { *(int*)value = 0; }

    public static void su(void* buffer)
    {
        Marshal.FreeHGlobal((IntPtr)buffer);
    }

    private static int Read(void* pObject, int offset)
    {
        return *(int*)((byte*)pObject + offset);
    }

    private static void* Find(string name)
    {
        lock (Lock)
        {
            Load();
            IntPtr pObject;
            if (!Objects.TryGetValue(name, out pObject))
            {
                pObject = Marshal.AllocHGlobal(ObjectSize);
                Clear(pObject);
                Objects[name] = pObject;
            }
            return pObject.ToPointer();
        }
    }

    private static void Clear(IntPtr pObject)
    {
        for (int offset = 0; offset < ObjectSize; offset += 4)
        {
            Marshal.WriteInt32(pObject, offset, 0);
        }
    }

    /// <summary>Starts every object again from the file when the variable names another one.</summary>
    private static void Load()
    {
        string file = Environment.GetEnvironmentVariable("EVRITRA_POWER_FIRMWARE") ?? "";
        if (file == _file)
        {
            return;
        }
        _file = file;
        _simulateMode = 0;
        foreach (IntPtr pObject in Objects.Values)
        {
            Clear(pObject);
        }
        if (file.Length == 0)
        {
            return;
        }
        foreach (string line in File.ReadAllLines(file))
        {
            string[] pair = line.Split('=');
            if (pair.Length != 2)
            {
                continue;
            }
            int value = int.Parse(pair[1].Trim());
            string key = pair[0].Trim();
            int dot = key.LastIndexOf('.');
            if (string.Equals(key, "NLSSimulateMode", StringComparison.OrdinalIgnoreCase))
            {
                _simulateMode = value;
            }
            else if (dot > 0 && int.TryParse(key.Substring(dot + 1), out int offset) && offset >= 0 && offset <= ObjectSize - 4)
            {
                IntPtr pObject = (IntPtr)Find(key.Substring(0, dot));
                Marshal.WriteInt32(pObject, offset, value);
            }
        }
    }
}

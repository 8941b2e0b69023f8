/*
 * Runs one background loop that waits on an event handed to the EnergyDrv driver, and when the
 * driver reports a change it sets the named EventWaitHandles that callers registered for that kind
 * of change. The loop is shared across processes through named kernel objects. A named memory
 * mapping holds a start count at offset 0 and a one-record request area after it. Starts and stops
 * change the count under a named mutex: the call that raises the count to 1 opens the driver and
 * queues the loop, and the stop that brings it to 0 sets a named terminal event. Register,
 * unregister and notify requests write one record and pass it to the loop through two named
 * semaphores, so only the loop touches the lists of registered names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Threading;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.Idea.Ideapad.EvritraVirtualPowerControllerEventMonitor
{
    public class SelnotraVpcEventMonitor : ISelnotraVpcEventMonitor
    {
        /// <summary>
        /// Control codes for DeviceIoControl on the driver. The monitor sends REGISTER_EVENT3 once
        /// when the loop starts, GETEVENT3 on each driver notification, and ALSCONTROL, DEVINFO and
        /// INFO depending on the bits that GETEVENT3 returns.
        /// </summary>
        [Flags]
        internal enum EIOContrlCode : uint
        {
            IOCTL_ENERGYDRV_CONTROL = 0x831020C0, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 0,     METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_ENERGYDRV_INFO = 0x831020C4, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 1,     METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_ENERGYDRV_GETEVENT1 = 0x831020C8, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 2,     METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_REGISTER_EVENT1 = 0x831020D4, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 5,     METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_ENERGYDRV_DEVINFO = 0x831020DC, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 7,     METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_ENERGYDRV_ALSCONTROL = 0x831020E8, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 10,    METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_ENERGYDRV_GETEVENT3 = 0x83102124, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 25,    METHOD_BUFFERED,    FILE_ANY_ACCESS      )
            IOCTL_REGISTER_EVENT3 = 0x83102128, //      CTL_CODE(FILE_DEVICE_ENERGYDRV,   IOCTL_BASE + 26,    METHOD_BUFFERED,    FILE_ANY_ACCESS      )
        }

        /// <summary>
        /// Names of the cross-process objects. The starter, the loop and the requesters reach the
        /// same mapping, mutex, semaphores and terminal event only because they open them by these
        /// exact strings.
        /// </summary>
        public static string ACPI_VPC_DRIVER_FILE_MAPPING_NAME = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_FILE_MAPPING";
        public static string ACPI_VPC_DRIVER_MONITOR_INSTANCE_COUNT_ACCESS_MUTEX_NAME = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_Monitor_Instance_Count_MUTEX";
        public static string ACPI_VPC_DRIVER_MONITOR_REGISTRY_READ_SEM = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_Monitor_Registry_Read_SEM";
        public static string ACPI_VPC_DRIVER_MONITOR_REGISTRY_WRITE_SEM = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_Monitor_Registry_Write_SEM";
        public static string ACPI_VPC_DRIVER_TERMINAL_EVENT_NAME = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_TERMINAL_EVENT";
        public static string ACPI_VPC_DRIVER_REGISTRY_EVENT_NAME = "D4FFFE08-33F2-4AAE-85AC-6DD0B7E21F0D_Driver_VPC_REGISTRY_EVENT";

        /// <summary>
        /// Win32 device path. CreateFile opens it with FileMode.Open, so the call fails with -1
        /// unless the driver has already created the device.
        /// </summary>
        internal static string g_acpiVpcDriverName = @"\\.\EnergyDrv";

        /// <summary>
        /// Single instance, created lazily by Instance; the constructor is private.
        /// </summary>
        private static SelnotraVpcEventMonitor g_selnotraVpcEventMonitor = null;
        private static object g_lockObj = new object();

        /// <summary>
        /// Returns a raw handle that is not wrapped in a SafeHandle; the loop closes it itself with
        /// CloseHandle.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFile([MarshalAs(UnmanagedType.LPTStr)] string filename, [MarshalAs(UnmanagedType.U4)] FileAccess access, [MarshalAs(UnmanagedType.U4)] FileShare share, IntPtr securityAttributes, [MarshalAs(UnmanagedType.U4)] FileMode creationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes flagsAndAttributes, IntPtr templateFile);

        /// <summary>
        /// Called only through DoDeviceIoControl, always synchronously, since lpOverlapped is
        /// passed as zero.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern bool DeviceIoControl(
                                                   IntPtr hDevice,
                                                   uint dwIoControlCode,
                                                   IntPtr lpInBuffer,
                                                   uint nInBufferSize,
                                                   IntPtr lpOutBuffer,
                                                   uint nOutBufferSize,
                                                   out uint lpBytesReturned,
                                                   IntPtr lpOverlapped
        );

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]

        internal static extern bool CloseHandle(IntPtr hObject);

        ///     <summary> Define control type values (used for keyboard backlight and FnLock) </summary>
        private enum E_ControlType
        {
            e_Control_VideoDim = 0x00,
            e_Control_Wireless = 0x01,
            e_Control_Bluetooth = 0x02,
            e_Control_Inverter = 0x03,
            e_Control_Novo = 0x04,
            e_Control_TouchPad = 0x05,
            e_Control_Display = 0x06,
            e_Control_Carema = 0x07,
            e_Control_3G = 0x08,
            e_Control_All_RF = 0x09,     /* Hot key Fn+F5 for all RF device '(internal use only)' */
            e_Control_Carema_utility = 0x0A,

            e_Control_Event2_Bit7 = 0xB,
            e_Control_Event2_Bit6 = 0xC,
            e_Control_Event2_Bit5 = 0xD,
            e_Control_Event2_Bit4 = 0xE,
            e_Control_Event2_Bit3 = 0xF,


            e_Control_Quiet_Mode = 0x10,
            e_Control_Test1 = 0x11,
            e_Control_Test2 = 0x12,
            e_Control_PWM = 0x13,
        };

        ///     <summary> Used for event monitor Define the allowed input values (used for keyboard backlight and FnLock) </summary>
        internal enum E_InfoType
        {
            e_Info_VideoDim = 0x00,
            e_Info_Wireless = 0x01,
            e_Info_Bluetooth = 0x02,
            e_Info_Inverter = 0x03,
            e_Info_Novokey = 0x04,
            e_Info_VideoDimMax = 0x05,
            /// <summary>
            /// Sent as a 4-byte uint input to IOCTL_ENERGYDRV_INFO when the touchpad state is read.
            /// </summary>
            e_Info_TouchPad = 0x06,
            e_Info_Camera = 0x07,
            e_Info_3G = 0x08,
            e_Info_Display = 0x09,
            e_Info_All_RF = 0x0A,
            e_Info_Carema_Utility = 0x0B,

            e_Info_Event2_bit7 = 0x0C,
            e_Info_Event2_bit6 = 0x0D,
            e_Info_Event2_bit5 = 0x0E,
            e_Info_Event2_bit4 = 0x0F,
            e_Info_Event2_bit3 = 0x10,

            e_Info_Quiet_mode = 0x11,
            e_Info_ReadDevice = 0x12,       /* Allow VPD to read Reset EC's RAM '(internal use only)' */
            e_Info_PWM = 0x13,

            ////Event3
            e_Info_BATADPT = 0x14,        /* Enable for charge mode */
            e_Info_BatteryMode = 0x15,
            e_Info_CurrentScheme = 0x16,
            e_Info_DustMode = 0x17,
            e_Info_BatteryInfo = 0x18,
            e_Info_ALSStatus = 0x19,
            e_Info_DDRSStatus = 0x1A,
            e_Info_HDDStatus = 0x1B,
            e_Info_FCCStatus = 0x1C,      /* 1P charging */
            e_SetInfo_BatteryMode = 0x1D,
            e_SetInfo_CurrentScheme = 0x1E,
            e_SetInfo_BatteryInfo = 0x1F,
            e_SetInfo_ALSStatus = 0x20,
            e_SetInfo_DDRSStatus = 0x21,
            e_SetInfo_HDDStatus = 0x22,
            e_SetInfo_FCCStatus = 0x23,

    ///     <summary> FreyaR2 Dust Mode </summary>
    e_SetInfo_DustStatus = 0x24,
            e_Info_DustSupport = 0x25,
            e_Info_DustStatus = 0x26,
            e_Info_DustDetailStatus = 0x27
        };

        #region C struct

        internal struct INFO_DATA     // Define User Data information
        {
            public E_InfoType InfoType;      // Information Type  1
            public uint DataCount;      // Total uint  1
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public uint[] Data;
        }  //Total uint = 2+Data

        /// <summary>
        /// Input for IOCTL_REGISTER_EVENT3. hEvent carries the raw handle of the loop's
        /// ManualResetEvent, and the loop treats that event being set as a driver notification.
        /// DueTime is always sent as 0.
        /// </summary>
        private struct REGISTER_EVENT    // Define Input Value for Register Event HANDLE assignment
        {
            public IntPtr hEvent;     // hEvent: Event handle
            public long DueTime;    // Increment operation total number  (Not implement now, reseved)
        }

        [Flags]
        public enum EMethod : uint
        {
            Buffered = 0,
            InDirect = 1,
            OutDirect = 2,
            Neither = 3,
        }

        #endregion

        /// <summary>
        /// Local copy of the shared start count at offset 0 of the mapping. It is reread under the
        /// mutex on each start or stop, so it shows other processes' calls only as of this
        /// instance's last call.
        /// </summary>
        private int _eventMonitorRequestCount;

        private const uint FILE_DEVICE_ENERGYDRV = 0x00008310;
        private const uint IOCTL_BASE = 0x830;    // IOCTL_BASE=2096

        private const uint ENERGY_EVENT_GENERAL = 0x2;

        ///     <summary> Define EventCode = ENERGY_EVENT_GENERAL =2 is for backlight and FnLock </summary>
        private const uint ENERGY_EVENT_KEYBDLED = 0x2;

        ///     <summary> Define EventCode = ENERGY_EVENT_SPDIF =32 is for touchpad </summary>
        private const uint ENERGY_EVENT_SPDIF = 0x20; ///////32    //for TP hotkey detection

        ///     <summary> Define 1 as On state is used in several functions BL,FnLock and TP </summary>
        private const uint BACKLIGHT_ON = 0x1;

        ///     <summary> Define 0 as Off state  is used in several functions BL,FnLock and TP </summary>
        private const uint BACKLIGHT_OFF = 0x0;

        ///     <summary> Define FnLock On state is used  </summary>
        private const uint FNLOCK_ON = 0x1;

        ///     <summary> Define FnLock Off state is used  </summary>
        private const uint FNLOCK_OFF = 0x0;

        ///     <summary> Define TP On state </summary>
        private const uint TOUCHPAD_ON = 0x1;

        ///     <summary> Define TP Off state </summary>
        private const uint TOUCHPAD_OFF = 0x0;

        /// <summary>
        /// Instances come only from Instance(). The count stays 0 until the first start or stop
        /// reads the shared value.
        /// </summary>
        private SelnotraVpcEventMonitor()
        {
            _eventMonitorRequestCount = 0;
        }

        /// <summary>
        /// Returns the count after this call. If the first start cannot open or register with the
        /// driver, it undoes its increment and returns 0. Example: the first call returns 1 and a
        /// loop runs; a second call returns 2 and starts nothing.
        /// </summary>
        public int StartSelnotraVpcEventMonitorThread()
        {
            SelnotraVpcEventMonitorThread(true);
            return _eventMonitorRequestCount;
        }

        /// <summary>
        /// Removes one request from the count and returns the new count. When the count reaches
        /// zero, the shared terminal event stops the loop.
        /// </summary>
        public int StopSelnotraVpcEventMonitorThread()
        {
            SelnotraVpcEventMonitorThread(false);
            return _eventMonitorRequestCount;
        }

        ///     <summary> Monitors Virtual Power Controller driver-level events, including the touchpad status hotkey, keyboard backlight state and fn lock status hotkey. </summary>
        private void SelnotraVpcEventMonitorThread(bool start)
        {
            // Every call opens its own handle to the mapping. The size, 4 count bytes plus two
            // 4-byte ints plus 72 bytes (twice the 36-character GUID string length) for the name,
            // applies only when this call creates the mapping. A new mapping is zero-filled, so
            // its count reads 0. On every path without an exception this handle is disposed below,
            // except on a successful first start, which hands it to the loop.
            string memoryMappedFileName = ACPI_VPC_DRIVER_FILE_MAPPING_NAME;

            // Create new memory-mapped file or open existing one
            MemoryMappedFile mmf = MemoryMappedFile.CreateOrOpen(
                    memoryMappedFileName,
                    12 + Guid.Empty.ToString().Length * 2,
                    MemoryMappedFileAccess.ReadWrite);

            using (MemoryMappedViewStream viewStream = mmf.CreateViewStream(0, 4, MemoryMappedFileAccess.Read))
            {
                Mutex mutex = new Mutex(false, ACPI_VPC_DRIVER_MONITOR_INSTANCE_COUNT_ACCESS_MUTEX_NAME);

                // The count is read, changed and written while the mutex is held, so two starters
                // in different processes cannot both see 0 and both open the driver.
                mutex.WaitOne();

                try
                {
                    // Disposing the reader also disposes viewStream. For that reason each later
                    // write opens a fresh 4-byte view.
                    using (BinaryReader stream = new BinaryReader(viewStream))
                        _eventMonitorRequestCount = stream.ReadInt32();

                    if (start)
                    {
                        _eventMonitorRequestCount++;

                        // The increment is written back before the driver is opened. Both failure
                        // branches below then write the decremented value again.
                        using (MemoryMappedViewStream viewStreamWrite = mmf.CreateViewStream(0, 4, MemoryMappedFileAccess.Write))

                        using (BinaryWriter stream = new BinaryWriter(viewStreamWrite))
                            stream.Write(_eventMonitorRequestCount);

                        // Only the change from 0 to 1 starts a loop. With a loop already running,
                        // the count goes from 1 to 2 here and this call only closes its mapping
                        // handle in the else below.
                        if (_eventMonitorRequestCount == 1)
                        {
                            IntPtr handle = CreateFile(
                                                       g_acpiVpcDriverName,
                                                       FileAccess.ReadWrite,
                                                       FileShare.ReadWrite,         // File share: Read/Write
                                                       IntPtr.Zero,         // Security attributes
                                                       FileMode.Open,         // How to create
                                                       FileAttributes.Normal,         // File attributes
                                                       IntPtr.Zero);         // Handle to template file

                            // CreateFile returns INVALID_HANDLE_VALUE (-1) on failure. In that case, as
                            // when the register fails, no loop starts and the count goes back, so a
                            // later start tries the driver again.
                            if (handle.ToInt32() != -1)
                            {
                                object outputObj = null;
                                // Unnamed event whose raw handle goes to the driver through
                                // DangerousGetHandle, which adds no reference. It must therefore
                                // stay undisposed for as long as the loop waits on it.
                                ManualResetEvent vpcNotifyEvent = new ManualResetEvent(false);

                                REGISTER_EVENT inputObj = new REGISTER_EVENT() { hEvent = vpcNotifyEvent.SafeWaitHandle.DangerousGetHandle(), DueTime = 0 };

                                // outputObj is null, so DoDeviceIoControl sends no output buffer
                                // and only the return value is checked.
                                if (DoDeviceIoControl(handle, (uint)EIOContrlCode.IOCTL_REGISTER_EVENT3, inputObj, ref outputObj))
                                {
                                    // There is one list of event names per
                                    // SelnotraVpcEventMonitorType. The enum value is used as the list
                                    // index.
                                    List<List<string>> selnotraVpcEventMonitorRegistryList = new List<List<string>>((int)SelnotraVpcEventMonitorType.TotalCount);

                                    // One empty list for each of the TotalCount categories (0 to
                                    // 5), so a checked index always finds a list and no entry is
                                    // null.
                                    for (int i = 0; i < (int)SelnotraVpcEventMonitorType.TotalCount; i++)
                                        selnotraVpcEventMonitorRegistryList.Add(new List<string>());

                                    // The loop runs on a pool thread and owns the driver handle, the
                                    // notify event and the mapping. It releases all three after the
                                    // terminal event.
                                    // The loop's named objects are opened before this start returns, so a
                                    // register or stop sent at once finds them rather than making its own.
                                    EventWaitHandle terminalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ACPI_VPC_DRIVER_TERMINAL_EVENT_NAME);
                                    // The read semaphore starts at 0, so the loop sleeps until a
                                    // record is written. The write semaphore starts at 1, so one
                                    // requester at a time may write. If either name already
                                    // exists, the existing semaphore and its current count are
                                    // used and these initial counts are ignored.
                                    Semaphore registryReadSem = new Semaphore(0, 1, ACPI_VPC_DRIVER_MONITOR_REGISTRY_READ_SEM);
                                    Semaphore registryWriteSem = new Semaphore(1, 1, ACPI_VPC_DRIVER_MONITOR_REGISTRY_WRITE_SEM);
                                    // The start call returns right after queueing. The pool thread
                                    // then runs for the loop's whole life, using the captured
                                    // handle, event, mapping and lists.
                                    ThreadPool.QueueUserWorkItem(o =>
                                    {
                                        using (terminalEvent)

                                        using (registryReadSem)

                                        using (registryWriteSem)
                                        {
                                            while (true)
                                            {
                                                // The clock restarts at the top of each pass, so the
                                                // battery refresh checks below measure only the time
                                                // spent in this pass's wait and handling.
                                                DateTime batteryInformationTime = DateTime.Now;
                                                // When several handles are set, WaitAny returns the
                                                // lowest index, so a pending terminal event wins
                                                // over a notification or request. The int.MaxValue
                                                // timeout is about 24.8 days in milliseconds.
                                                int index = WaitHandle.WaitAny(new WaitHandle[] {
                                                    terminalEvent,
                                                    vpcNotifyEvent,
                                                    registryReadSem,
                                                }, int.MaxValue);

                                                // Apart from an exception, this break is the only
                                                // way out of the loop.
                                                if (index == 0)
                                                {
                                                    Logger.Log(Logger.LogSeverity.Information, "SelnotraVpcEventMonitor.SelnotraVpcEventMonitorThread Received terminal event, will closed.");
                                                    // A loop that a start opens before this one has closed
                                                    // the named event must not find it still set.
                                                    terminalEvent.Reset();
                                                    break;
                                                }
                                                else if (index == 1)
                                                {
                                                    // This is a manual-reset event, so without a Reset
                                                    // WaitAny would return index 1 again straight away.
                                                    // Reset comes before the check, so a signal that
                                                    // arrives during the check is kept for the next wait.
                                                    vpcNotifyEvent.Reset();

                                                    // Only this thread reads or changes the lists, so
                                                    // they need no lock while they are walked here.
                                                    CheckVpcEventSourceAndNotify(handle, selnotraVpcEventMonitorRegistryList);

                                                    // Example: if the wait began at t=0 s and the driver
                                                    // signalled at t=3 s, 3 s is more than 2 s and the
                                                    // refresh runs.
                                                    if (DateTime.Now - batteryInformationTime > TimeSpan.FromSeconds(2))
                                                    {
                                                        RetrieveBatteryInformationAndNotify();
                                                        batteryInformationTime = DateTime.Now;
                                                    }
                                                }
                                                else if (index == 2)
                                                {
                                                    // The finally releases the write semaphore even when
                                                    // reading the record throws; without it, every later
                                                    // requester would block forever in WaitOne.
                                                    try
                                                    {
                                                        // Same 80-byte area at offset 4 that
                                                        // OperateOnSelnotraVpcEventRegisterList writes.
                                                        using (MemoryMappedViewStream viewStreamRead = mmf.CreateViewStream(4, 8 + Guid.Empty.ToString().Length * 2))

                                                        using (BinaryReader stream = new BinaryReader(viewStreamRead))
                                                        {
                                                            // Record layout: an int32 operation, an int32
                                                            // category index, then a string as written by
                                                            // BinaryWriter.Write, meaning a 7-bit-encoded length
                                                            // prefix followed by UTF-8 bytes.
                                                            OperationType operation = (OperationType)stream.ReadInt32();

                                                            int eventTypeIndex = stream.ReadInt32();

                                                            // With a bad index the name is not read and nothing
                                                            // changes, but the finally still frees the writer
                                                            // slot.
                                                            if (eventTypeIndex < 0 || eventTypeIndex >= (int)SelnotraVpcEventMonitorType.TotalCount)
                                                                Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.SelnotraVpcEventMonitorThread received invalid SelnotraVpcEventMoniorType index \"{0}\".", eventTypeIndex);
                                                            else
                                                            {
                                                                string ewhName = stream.ReadString();

                                                                // An operation value other than 0, 1 or 2 matches no
                                                                // case, and the record is dropped without a log
                                                                // entry.
                                                                switch (operation)
                                                                {
                                                                    case OperationType.Register:
                                                                        // Each name appears at most once per category,
                                                                        // though the same name may be registered under
                                                                        // several categories.
                                                                        if (!selnotraVpcEventMonitorRegistryList[eventTypeIndex].Contains(ewhName))
                                                                            selnotraVpcEventMonitorRegistryList[eventTypeIndex].Add(ewhName);
                                                                        else
                                                                            Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.SelnotraVpcEventMonitorThread event \"{0}\" already exist.", ewhName);
                                                                        break;
                                                                    case OperationType.UnRegister:
                                                                        // A missing name is only logged here. The requester
                                                                        // has already returned Success by the time this
                                                                        // runs.
                                                                        if (selnotraVpcEventMonitorRegistryList[eventTypeIndex].Contains(ewhName))
                                                                            selnotraVpcEventMonitorRegistryList[eventTypeIndex].Remove(ewhName);
                                                                        else
                                                                            Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.SelnotraVpcEventMonitorThread event \"{0}\" cannot find.", ewhName);
                                                                        break;
                                                                    case OperationType.Notify:
                                                                        // Sets every name in the category, as a driver event
                                                                        // would. The name read from this record is not used
                                                                        // for Notify.
                                                                        NotifyEventsAndDeleteUnused(selnotraVpcEventMonitorRegistryList, (SelnotraVpcEventMonitorType)eventTypeIndex);
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    finally
                                                    {
                                                        registryWriteSem.Release();
                                                    }

                                                    if (DateTime.Now - batteryInformationTime > TimeSpan.FromSeconds(2))
                                                    {
                                                        RetrieveBatteryInformationAndNotify();
                                                        batteryInformationTime = DateTime.Now;
                                                    }
                                                }
                                                else if (index == WaitHandle.WaitTimeout)
                                                {
                                                    // Reached only after a wait of int.MaxValue
                                                    // milliseconds with nothing signalled.
                                                    RetrieveBatteryInformationAndNotify();
                                                    batteryInformationTime = DateTime.Now;
                                                }
                                                else
                                                    Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.SelnotraVpcEventMonitorThread Received unknown event arrange index \"{0}\".", index);
                                            }
                                        }

                                        // Cleanup after the terminal event. Once no process holds
                                        // a handle to the mapping, it is gone, and the next start
                                        // creates a zero-filled one.
                                        vpcNotifyEvent.Dispose();

                                        CloseHandle(handle);

                                        handle = IntPtr.Zero;

                                        mmf.Dispose();
                                    });
                                }
                                else
                                {
                                    // Registration with the driver failed. The event and driver
                                    // handle are released and the count written back, so the next
                                    // start retries from 0.
                                    vpcNotifyEvent.Dispose();

                                    CloseHandle(handle);

                                    handle = IntPtr.Zero;

                                    using (MemoryMappedViewStream viewStreamWrite = mmf.CreateViewStream(0, 4, MemoryMappedFileAccess.Write))

                                    using (BinaryWriter stream = new BinaryWriter(viewStreamWrite))
                                        stream.Write(--_eventMonitorRequestCount);

                                    mmf.Dispose();
                                }
                            }
                            else
                            {
                                using (MemoryMappedViewStream viewStreamWrite = mmf.CreateViewStream(0, 4, MemoryMappedFileAccess.Write))

                                using (BinaryWriter stream = new BinaryWriter(viewStreamWrite))
                                    stream.Write(--_eventMonitorRequestCount);

                                mmf.Dispose();
                            }
                        }
                        else
                            mmf.Dispose();
                    }
                    else
                    {
                        // A stop call with no matching start leaves the count at zero, and the check
                        // below signals termination anyway.
                        _eventMonitorRequestCount = Math.Max(0, _eventMonitorRequestCount - 1);

                        // The decremented count is written back before the terminal check, so a
                        // start right after this stop sees the lowered value.
                        using (MemoryMappedViewStream viewStreamWrite = mmf.CreateViewStream(0, 4, MemoryMappedFileAccess.Write))

                        using (BinaryWriter stream = new BinaryWriter(viewStreamWrite))
                            stream.Write(_eventMonitorRequestCount);

                        // Example: with two starts, the first stop moves the count from 2 to 1 and
                        // the loop keeps running; the second moves it from 1 to 0 and sets the
                        // terminal event.
                        if (_eventMonitorRequestCount <= 0)
                        {
                            _eventMonitorRequestCount = 0;

                            // This opens or creates the named event and sets it. It is manual-reset,
                            // so it stays signalled until the loop's next wait takes it.
                            using (EventWaitHandle terminalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, ACPI_VPC_DRIVER_TERMINAL_EVENT_NAME))
                                terminalEvent.Set();
                        }

                        // Closed on every stop; the loop's handle, while it lasts, keeps the
                        // mapping alive.
                        mmf.Dispose();
                    }
                }
                finally
                {
                    // The mutex is released, and its handle closed, also when an exception is thrown
                    // above, so other starters and stoppers are not blocked.
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks the category list from the end so that RemoveAt does not shift entries not yet
        /// visited. Example: in [a, b, c], where b can no longer be opened, c is set, b is removed
        /// and a is set, leaving [a, c]. Names whose event no longer exists are pruned this way.
        /// </summary>
        private void NotifyEventsAndDeleteUnused(List<List<string>> selnotraVpcEventMonitorRegistryList, SelnotraVpcEventMonitorType eventType)
        {
            for (int i = selnotraVpcEventMonitorRegistryList[(int)eventType].Count - 1; i >= 0; i--)
            {
                EventWaitHandle ewh;
                if (EventWaitHandle.TryOpenExisting(selnotraVpcEventMonitorRegistryList[(int)eventType][i], out ewh))
                {
                    // Closing this handle right after Set leaves the signal on the registrant's
                    // event, which keeps it by its own reset mode.
                    ewh.Set();
                    ewh.Dispose();
                }
                else
                    selnotraVpcEventMonitorRegistryList[(int)eventType].RemoveAt(i);
            }
        }


        /// <summary>
        /// Reads which sources the driver reports and sets the matching registered events before
        /// reading the related state. The backlight, FnLock and touchpad states it derives are only
        /// written to the log. Every failed driver call is logged, and a failure of GETEVENT3,
        /// DEVINFO or INFO ends the method. Example: a source of 0x22 takes both branches.
        /// </summary>
        private void CheckVpcEventSourceAndNotify(IntPtr handle, List<List<string>> selnotraVpcEventMonitorRegistryList)
        {
            //$CR 243195 Energy driver information aquisition
            uint dwEventSource = 0;
            // A byte, so DoDeviceIoControl sends a 1-byte input buffer.
            byte ALSControl_Set = 2;

            object inputObj = null;
            object outputObj = null;

            // Seeding outputObj with a uint makes DoDeviceIoControl use a 4-byte output buffer and
            // hand back a boxed uint.
            outputObj = dwEventSource;

            if (!DoDeviceIoControl(handle, (uint)EIOContrlCode.IOCTL_ENERGYDRV_GETEVENT3, null, ref outputObj))
            {
                Logger.Log(Logger.LogSeverity.Error, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_GETEVENT3 failed, GetLastError() = {0}", Marshal.GetLastWin32Error());
                return;
            }

            dwEventSource = (uint)outputObj;

            // Bit ENERGY_EVENT_GENERAL (0x2) notifies both the backlight and the FnLock
            // categories, since a single bit covers the two.
            if ((dwEventSource & ENERGY_EVENT_GENERAL) > 0) //0x00000002 is for backlight and FN lock//
            {
                Logger.Log(Logger.LogSeverity.Information, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify Notified by Keyboard backlight or FnLock status change, IOCTL_ENERGYDRV_GETEVENT3 event source code is 0x{0:X8}", dwEventSource);

                NotifyEventsAndDeleteUnused(selnotraVpcEventMonitorRegistryList, SelnotraVpcEventMonitorType.KeyboardBacklightStatus);
                NotifyEventsAndDeleteUnused(selnotraVpcEventMonitorRegistryList, SelnotraVpcEventMonitorType.KeyboardFnLockStatus);

                inputObj = ALSControl_Set;
                outputObj = 0u;

                if (!DoDeviceIoControl(handle, (uint)EIOContrlCode.IOCTL_ENERGYDRV_ALSCONTROL, inputObj, ref outputObj))
                {
                    Logger.Log(Logger.LogSeverity.Error, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_ALSCONTROL failed, GetLastError() = {0}", Marshal.GetLastWin32Error());
                }
                else
                {
                    uint alsStatus = (uint)outputObj;

                    uint BacklightStatus = BACKLIGHT_OFF;
                    // Example: an alsStatus of 0x420 has bit 0x20 and bit 0x400 set, so both the
                    // backlight status and the FnLock status come out as 1.
                    if ((alsStatus & ENERGY_EVENT_SPDIF) == ENERGY_EVENT_SPDIF)
                    {
                        BacklightStatus = BACKLIGHT_ON;
                    }
                    else
                    {
                        BacklightStatus = BACKLIGHT_OFF;
                    }

                    uint FnLockStatus = FNLOCK_OFF;
                    if ((alsStatus & 0x400) == 0x400)
                    {
                        FnLockStatus = FNLOCK_ON;
                    }
                    else
                    {
                        FnLockStatus = FNLOCK_OFF;
                    }

                    Logger.Log(Logger.LogSeverity.Information, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_ALSCONTROL backlight is {0}, fnlock is {1}", BacklightStatus, FnLockStatus);
                }
            }

            // Either bit 0x20 or bit 0x400 of the source selects the touchpad branch, so a source
            // of 0x402 takes both this branch and the one above.
            if ((dwEventSource & ENERGY_EVENT_SPDIF) > 0 || (dwEventSource & 1024) > 0)
            {
                Logger.Log(Logger.LogSeverity.Information, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify Notified by touchpad status change, IOCTL_ENERGYDRV_GETEVENT3 event source code is 0x{0:X8}", dwEventSource);

                NotifyEventsAndDeleteUnused(selnotraVpcEventMonitorRegistryList, SelnotraVpcEventMonitorType.TouchpadStatus);

                uint dwTouchpadStatusCode = 0;

                outputObj = dwTouchpadStatusCode;

                if (!DoDeviceIoControl(handle, (uint)EIOContrlCode.IOCTL_ENERGYDRV_DEVINFO, null, ref outputObj))
                {
                    Logger.Log(Logger.LogSeverity.Error, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_DEVINFO failed, GetLastError() = {0}", Marshal.GetLastWin32Error());
                    return;
                }

                dwTouchpadStatusCode = (uint)outputObj;

                // Without bit 0x40000000 the method stops before reading the touchpad state, but
                // the touchpad listeners were already set above.
                if ((dwTouchpadStatusCode & 0x40000000) != 0x40000000)
                {
                    Logger.Log(Logger.LogSeverity.Error, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify this notebook does not have capability to get touchpad status, IOCTL_ENERGYDRV_DEVINFO return dwTouchpadStatusCode is 0x{0:X8}", dwTouchpadStatusCode);
                    return;
                }

                // The DEVINFO result is reused only as a uint seed, so INFO also gets a 4-byte
                // output buffer.
                inputObj = (uint)E_InfoType.e_Info_TouchPad;
                outputObj = dwTouchpadStatusCode;

                if (!DoDeviceIoControl(handle, (uint)EIOContrlCode.IOCTL_ENERGYDRV_INFO, inputObj, ref outputObj))
                {
                    Logger.Log(Logger.LogSeverity.Error, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_INFO failed, GetLastError() = {0}", Marshal.GetLastWin32Error());
                    return;
                }

                uint TouchpadStatus = TOUCHPAD_OFF;
                if (((uint)outputObj & 0x00000001) == 0x00000001)
                {
                    TouchpadStatus = TOUCHPAD_ON;
                }
                else
                {
                    TouchpadStatus = TOUCHPAD_OFF;
                }
                Logger.Log(Logger.LogSeverity.Information, "SelnotraVpcEventMonitor.CheckVpcEventSourceAndNotify IOCTL_ENERGYDRV_INFO touchpad status is {0}", TouchpadStatus);
            }
        }

        private void RetrieveBatteryInformationAndNotify()
        {
        }

        /// <summary>
        /// Passes one request to the loop. It waits for the write semaphore, writes the record at
        /// offset 4, then releases the read semaphore to wake the loop at index 2. It returns
        /// Success as soon as the record is handed over, before the loop applies it, so the only
        /// results it returns are Success, MonitorNotStart and Unknown.
        /// </summary>
        private SelnotraVpcEventRegistryResult OperateOnSelnotraVpcEventRegisterList(OperationType operation, SelnotraVpcEventMonitorType eventType, string ewhName)
        {
            try
            {
                // OpenExisting throws FileNotFoundException when no process holds the mapping
                // open, which the catch below reports as MonitorNotStart.
                using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting(ACPI_VPC_DRIVER_FILE_MAPPING_NAME, MemoryMappedFileRights.Write))

                using (MemoryMappedViewStream viewStream = mmf.CreateViewStream(4, 8 + Guid.Empty.ToString().Length * 2, MemoryMappedFileAccess.Write))

                using (Semaphore registryReadSem = new Semaphore(0, 1, ACPI_VPC_DRIVER_MONITOR_REGISTRY_READ_SEM))

                using (Semaphore registryWriteSem = new Semaphore(1, 1, ACPI_VPC_DRIVER_MONITOR_REGISTRY_WRITE_SEM))
                using (BinaryWriter stream = new BinaryWriter(viewStream))
                {
                    try
                    {

                        // Blocks with no timeout until the loop has consumed the previous record
                        // and released the slot.
                        registryWriteSem.WaitOne();

                        stream.Write((int)operation);
                        stream.Write((int)eventType);
                        stream.Write(ewhName);

                        // Both the writer and the view are flushed before the read semaphore is
                        // released, so the loop reads a complete record.
                        stream.Flush();

                        viewStream.Flush();
                    }
                    finally
                    {
                        registryReadSem.Release();
                    }

                    return SelnotraVpcEventRegistryResult.Success;
                }
            }
            catch (FileNotFoundException ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.EditSelnotraVpcEventRegisterList failed,  ex = \"{0}\", monitor thread not start now.", ex.Message);
                return SelnotraVpcEventRegistryResult.MonitorNotStart;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "SelnotraVpcEventMonitor.EditSelnotraVpcEventRegisterList failed,  ex = \"{0}\", unknow reason.", ex.Message);
                return SelnotraVpcEventRegistryResult.Unknown;
            }
        }

        public SelnotraVpcEventRegistryResult RegisterSelnotraVpcEvent(SelnotraVpcEventMonitorType eventType, string ewhName)
        {
            return OperateOnSelnotraVpcEventRegisterList(OperationType.Register, eventType, ewhName);
        }

        public SelnotraVpcEventRegistryResult UnregisterSelnotraVpcEvent(SelnotraVpcEventMonitorType eventType, string ewhName)
        {
            return OperateOnSelnotraVpcEventRegisterList(OperationType.UnRegister, eventType, ewhName);
        }

        public SelnotraVpcEventRegistryResult NotifySelnotraEvent(SelnotraVpcEventMonitorType eventType)
        {
            // The loop reads this name but does not use it for Notify.
            return OperateOnSelnotraVpcEventRegisterList(OperationType.Notify, eventType, Guid.Empty.ToString());
        }

        /// <summary>
        /// Copies boxed value-type input and output into CoTaskMem buffers, makes the call, and on
        /// success replaces output with a value of the same runtime type read back from the buffer.
        /// Callers seed output with a value of the expected type, such as 0u for 4 bytes. A null
        /// input or output means a zero-size null buffer. When the handle is zero or -1, no call is
        /// made and the method returns false.
        /// </summary>
        internal bool DoDeviceIoControl(IntPtr handle, uint uIoControlCode, object input, ref object output)
        {
            bool rc = false;

            IntPtr inputPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;

            int sizeIn = 0;
            int sizeOut = 0;

            if (input != null)
            {
                // The buffer size comes from the boxed value's type: 1 byte for a byte and 4 for a
                // uint.
                sizeIn = Marshal.SizeOf(input);
                inputPtr = Marshal.AllocCoTaskMem(sizeIn);
                Marshal.StructureToPtr(input, inputPtr, false);
            }

            if (output != null)
            {
                sizeOut = Marshal.SizeOf(output);
                outputPtr = Marshal.AllocCoTaskMem(sizeOut);
                Marshal.StructureToPtr(output, outputPtr, false);
            }

            if (handle != IntPtr.Zero && handle.ToInt32() != -1)
            {
                uint size = 0;
                rc = DeviceIoControl(handle, uIoControlCode, inputPtr, (uint)sizeIn, outputPtr, (uint)sizeOut, out size, IntPtr.Zero);

                if (rc)
                {
                    // On failure, output keeps the seed the caller passed in.
                    if (outputPtr != IntPtr.Zero && output != null)
                        output = Marshal.PtrToStructure(outputPtr, output.GetType());
                }
                else
                    Logger.Log(Logger.LogSeverity.Error, "DeviceIoControl on {0} failed with error code {1}\\n\\t hDevice={2}\\n\\t dwIoControlCode={3}\\n\\t lpInBuffer={4}\\n\\t nInBufferSize={5}\\n\\t lpOutBuffer={6}\\n\\t nOutBufferSize={7}\\n\\t lpBytesReturned={8}\\n\\t lpOverlapped={9}", g_acpiVpcDriverName, Marshal.GetLastWin32Error(), handle, uIoControlCode, inputPtr, (uint)sizeIn, outputPtr, (uint)sizeOut, size, IntPtr.Zero);

                if (inputPtr != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(inputPtr);

                if (outputPtr != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(outputPtr);
            }

            return rc;
        }

        /// <summary>
        /// Double-checked lock: the inner null check stops two threads that both saw null from each
        /// creating an instance.
        /// </summary>
        public static SelnotraVpcEventMonitor Instance()
        {
            if (g_selnotraVpcEventMonitor == null)
            {
                lock (g_lockObj)
                {
                    if (g_selnotraVpcEventMonitor == null)
                        g_selnotraVpcEventMonitor = new SelnotraVpcEventMonitor();
                }
            }

            return g_selnotraVpcEventMonitor;
        }
    }
}

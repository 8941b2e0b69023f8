/* Stand-in for kernel32's CreateFile, DeviceIoControl and CloseHandle with the energy driver
 * (\\.\EnergyDrv) behind them: a device, kept in memory. Built to libkernel32.so beside the
 * assemblies, so Mono loads it for DllImport("kernel32").
 * The file named by EVRITRA_ENERGYDRV describes the machine: BatteryMode=<n> makes the battery mode
 * supported and sets it at start. Without it the battery mode reads and writes fail (not supported).
 * Handles are small numbers (the caller takes them as 32-bit); the driver never raises an event. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define IOCTL_ENERGYDRV_INFO 0x831020C4u
#define IOCTL_ENERGYDRV_DEVINFO 0x831020DCu
#define IOCTL_ENERGYDRV_ALSCONTROL 0x831020E8u
#define IOCTL_ENERGYDRV_GETEVENT3 0x83102124u
#define IOCTL_REGISTER_EVENT3 0x83102128u
#define INFO_BATTERY_MODE 0x15u
#define SET_INFO_BATTERY_MODE 0x1Du
#define FIRST_HANDLE 0x100
#define MAX_HANDLES 64

static int g_loaded, g_modeSupported;
static volatile unsigned int g_batteryMode;
static char g_open[MAX_HANDLES];

static void load_machine(void)
{
    const char *path = getenv("EVRITRA_ENERGYDRV");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    g_loaded = 1;
    while (file && fgets(line, sizeof line, file))
    {
        if (strncmp(line, "BatteryMode=", 12) == 0)
        {
            g_modeSupported = 1;
            g_batteryMode = (unsigned int)strtoul(line + 12, NULL, 0);
        }
    }
    if (file)
        fclose(file);
}

static int fail(int error)
{
    errno = error;
    return 0;
}

static int valid(void *handle)
{
    long index = (long)handle - FIRST_HANDLE;
    return index >= 0 && index < MAX_HANDLES && g_open[index];
}

void *CreateFile(const char *name, unsigned int access, unsigned int share, void *security, unsigned int disposition, unsigned int flags, void *templateFile)
{
    if (!g_loaded)
        load_machine();
    if (name == NULL || strcmp(name, "\\\\.\\EnergyDrv") != 0)
    {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        return (void *)-1;
    }
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        if (!g_open[i])
        {
            g_open[i] = 1;
            return (void *)(long)(FIRST_HANDLE + i);
        }
    }
    errno = 4; /* ERROR_TOO_MANY_OPEN_FILES */
    return (void *)-1;
}

int DeviceIoControl(void *handle, unsigned int code, void *in, unsigned int inSize, void *out, unsigned int outSize, unsigned int *returned, void *overlapped)
{
    const unsigned int *input = in;
    unsigned int *output = out;
    *returned = 0;
    if (!valid(handle))
        return fail(6); /* ERROR_INVALID_HANDLE */
    switch (code)
    {
    case IOCTL_REGISTER_EVENT3:
        return 1;
    case IOCTL_ENERGYDRV_GETEVENT3: /* no event source has fired */
    case IOCTL_ENERGYDRV_DEVINFO: /* no touchpad status capability */
    case IOCTL_ENERGYDRV_ALSCONTROL:
        if (outSize < 4)
            return fail(122); /* ERROR_INSUFFICIENT_BUFFER */
        *output = 0;
        *returned = 4;
        return 1;
    case IOCTL_ENERGYDRV_INFO:
        /* A get sends the info type and reads one value; a set sends INFO_DATA: type, count, value. */
        if (inSize >= 4 && input[0] == INFO_BATTERY_MODE && g_modeSupported && outSize >= 4)
        {
            *output = g_batteryMode;
            *returned = 4;
            return 1;
        }
        if (inSize >= 12 && input[0] == SET_INFO_BATTERY_MODE && input[1] >= 1 && g_modeSupported)
        {
            g_batteryMode = input[2];
            return 1;
        }
        return fail(50); /* ERROR_NOT_SUPPORTED */
    default:
        return fail(1); /* ERROR_INVALID_FUNCTION */
    }
}

int CloseHandle(void *handle)
{
    if (!valid(handle))
        return fail(6);
    g_open[(long)handle - FIRST_HANDLE] = 0;
    return 1;
}

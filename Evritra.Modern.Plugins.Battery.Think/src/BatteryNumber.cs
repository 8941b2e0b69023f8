/*
 * Names the battery slots as values, with zero reserved for an invalid slot.
 */
namespace Evritra.Modern.Plugins.Battery.Think
{
    public enum BatteryNumber
    {
        Invalid = 0,
        Primary = 1,
        Secondary = 2
    }
}

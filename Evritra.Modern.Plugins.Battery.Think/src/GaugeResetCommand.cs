/*
 * Names the two gauge reset commands; Stop has the value 0 and Start has the value 1.
 */
using Native;

namespace Evritra.Modern.Plugins.Battery.Think
{
    public enum GaugeResetCommand
    {
        Stop,
        Start
    }
}

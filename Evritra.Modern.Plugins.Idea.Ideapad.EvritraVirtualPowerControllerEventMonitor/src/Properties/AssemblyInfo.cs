using System.Runtime.CompilerServices;

// The Idea battery plug-in reads and sets the battery mode through the monitor's energy driver calls.
[assembly: InternalsVisibleTo("Evritra.Modern.Plugins.IdeaBatteryPlugin")]

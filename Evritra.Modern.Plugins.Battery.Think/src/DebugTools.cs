/*
 * Holds a static generic helper that takes an output stream name and a value of any type.
 */
using System.Xml.Serialization;
using Evritra.Modern.Utilities.Services;

namespace Evritra.Modern.Plugins.Battery.Think
{
    public static class DebugTools
    {
        public static void WriteXml<T>(string outputStream, T data)
        {
        }
    }
}

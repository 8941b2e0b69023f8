// Stand-in for the product maker's utility library: the text conversions the contracts use.
using System;
using System.Globalization;

namespace Evritra.Modern.Utilities.Services
{
    public static class ConversionTools
    {
        /// <summary>A date as yyyy-MM-dd.</summary>
        public static string ToString(DateTime value)
        {
            return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The member's name, or the fallback's name when the value names no member.</summary>
        public static string EnumToString<T>(T value, T fallback) where T : struct
        {
            return Enum.IsDefined(typeof(T), value) ? value.ToString() : fallback.ToString();
        }
    }
}

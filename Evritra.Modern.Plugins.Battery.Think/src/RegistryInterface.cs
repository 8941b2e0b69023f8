using Microsoft.Win32;
using System;
using System.Linq;

namespace Evritra.Modern.Plugins.Battery.Think
{
    /// <summary>
    /// Wrapper of windows registry C# functions
    /// </summary>
    public class RegistryInterface
    {
        #region Registry Query
        /// <summary>
        /// Get registry value from local machine
        /// </summary>
        /// <param name="keyname">registry key name</param>
        /// <param name="valueName">value name</param>
        /// <returns>key value</returns>
        public static string GetString(string keyname, string valueName)
        {
            string result = null;
            try
            {
                // A missing key makes OpenSubKey return null, which throws here and gives null. A
                // missing value becomes an empty string and then null. The key is opened from the
                // registry view of the current process and disposed after the read.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyname))
                {
                    result = key.GetValue(valueName, string.Empty).ToString();
                }
            }
            catch (Exception ex)
            { }

            // Callers only ever see null or a non-empty string, never an empty string.
            if (string.IsNullOrEmpty(result))
            {
                result = null;
            }

            return result;
        }
        #endregion Registry Query
    }
}

/*
 * Reads a single string value from a key under HKEY_LOCAL_MACHINE. It returns "" instead of
 * throwing when the key or value is missing or cannot be read.
 */
using System;
using Microsoft.Win32;

namespace PackagesManagerApp
{
    class RegHelper
    {
        public static string GetHKLMRegValue(string path, string name)
        {
            string value = "";
            RegistryKey key = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                // A missing key makes OpenSubKey return null, and a missing value makes GetValue
                // return null. Either way, the call that follows throws, and the catch turns it
                // into "".
                value = key.GetValue(name).ToString();
            }
            catch(Exception ex)
            {
                value = "";
                Logger.Log(Logger.LogSeverity.Error, "GetHKLMRegValue({0} , {1}) failed, error<{2}>", path, name, ex.Message);
            }
            finally
            {
                // The key is closed on both the success and failure paths. It stays null if
                // opening it failed.
                if (key != null)
                {
                    key.Close();
                }
            }

            return value;
        }
    }
}

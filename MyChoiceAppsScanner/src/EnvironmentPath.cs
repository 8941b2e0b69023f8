using System.IO;
using System.Reflection;
using PackagesManagerApp;

namespace MyChoiceAppsScanner
{
    class EnvironmentPath
    {
        public static string DllPath
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        // The user's OneTouch folder in the store app's storage folder.
        public static string NECPCSettingsOneTouchDir
        {
            get { return CUtility.GetLESMetroAppStorageDir() + @"\NECPCSettingsData\OneTouch"; }
        }
    }
}

/*
 * A lazily created single instance that sets up the logger on first access. It triggers a package
 * scan only when the LES storage folder can be resolved. The scan itself is delegated to a
 * CPackagesManager owned by the instance.
 */
using System;

namespace PackagesManagerApp
{
    public class StoreAppMgr
    {
        static StoreAppMgr storeAppMgr;

        CPackagesManager _PackageManager;

        private StoreAppMgr()
        {
            _PackageManager = new CPackagesManager();
        }

        public static StoreAppMgr Instance
        {
            get
            {
                if (storeAppMgr == null)
                {
                    // Created on first access without locking. Logger.Setup runs only in this
                    // branch, so it happens once per created instance.
                    storeAppMgr = new StoreAppMgr();
                    Logger.Setup("Plugins.CALTETIXOneTouchPlugin.StoreAppScanner", 1024 * 3);
                }

                return storeAppMgr;
            }
        }

        public void CacheAppList()
        {
            Logger.Log(Logger.LogSeverity.Information, "Start StoreAppScanner...");

            // Scan is skipped when the storage folder cannot be resolved. The closing message
            // below is logged either way.
            if( _PackageManager != null && IsLESMetroAppStorageDirExist() )
            {
                _PackageManager.Scan();
            }
            Logger.Log(Logger.LogSeverity.Information, "StoreAppScanner end successfully...");

        }

        private static bool IsLESMetroAppStorageDirExist()
        {
            string dir = CUtility.GetLESMetroAppStorageDir();
            Logger.Log(Logger.LogSeverity.Information, "LESMetroAppStoreDir = {0}", dir);
            // An empty string is the only failure signal, because GetLESMetroAppStorageDir logs
            // its errors and returns "" instead of throwing.
            if (dir.Equals(""))
            {
                Logger.Log(Logger.LogSeverity.Information, "LESMetroAppStoreDir not exist");
                return false;
            }

            return true;
        }
    }
}

namespace PackagesManagerApp
{
    class Program
    {
        // With a package family name: print its install path; without: scan the user's store apps.
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Logger.Setup("Plugins.CALTETIXOneTouchPlugin.StoreAppScanner", 1024 * 3);
                CUtility.ExportPackageInstallPath(args[0]);
            }
            else
            {
                StoreAppMgr.Instance.CacheAppList();
            }
        }
    }
}

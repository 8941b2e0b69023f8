/*
 * Sets up logging, refreshes the predefinition file, then prints one console line per fixed app
 * with its ID, path, validity, stored and store-app flags.
 */
using System;
using PackagesManagerApp;

namespace MyChoiceAppsScanner
{
    class Program
    {
        static void Main(string[] args)
        {
            Logger.Setup("MyChoiceAppsScanner");
            PredefinitionXML.UpdateFile();
            foreach (MyChoiceAppItem app in PredefinitionXML.FixedApps)
            {
                Console.WriteLine("{0} {1} valid={2} stored={3} storeApp={4}", app.ID, app.Path, app.IsValid, app.IsStored, app.IsWinStoreApp);
            }
        }
    }
}

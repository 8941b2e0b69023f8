/*
 * Gives each test a scope over process-wide state. The constructor saves the registry value and
 * two environment variables as fields, then points them at a temp tree under Root. It also empties
 * the package folder and deletes any earlier packages_info.xml, and Dispose puts the saved values
 * back. Run calls a program's entry point inside the test process, so the program sees what the
 * scope has set. Callers create the scope with using before calling Run.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// What both console programs read: the registry value naming the store app, that app's LocalState
// (LocalApplicationData, through XDG_DATA_HOME) and the package folder. Dispose restores them.
sealed class StoreAppMachine : IDisposable
{
    /// <summary>
    /// The value set below names Test.Settings_t1, the same segment that appears in OneTouch under
    /// Root/data/Packages.
    /// </summary>
    const string Key = @"HKEY_LOCAL_MACHINE\Software\CALTETIX\NECPC Settings", Value = "LESAppUserModelId";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "evritra-onetouch-tests");
    public static readonly string Packages = Path.Combine(Root, "pkgs");
    public static readonly string OneTouch = Path.Combine(Root, "data/Packages/Test.Settings_t1/LocalState/NECPCSettingsData/OneTouch");
    /// <summary>
    /// These initializers run before the constructor body changes anything. A null means the value
    /// did not exist.
    /// </summary>
    readonly object _value = Registry.GetValue(Key, Value, null);
    readonly string _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string _packages = Environment.GetEnvironmentVariable("EVRITRA_PACKAGES_DIR");

    public StoreAppMachine()
    {
        Registry.SetValue(Key, Value, "Test.Settings_t1!App");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("EVRITRA_PACKAGES_DIR", Packages);
        // Packages from earlier tests are deleted recursively. OneTouch itself is only created, so
        // Predefinition.xml and copied logos stay there from one test to the next.
        if (Directory.Exists(Packages))
        {
            Directory.Delete(Packages, true);
        }
        Directory.CreateDirectory(OneTouch);
        // File.Delete does not throw when the file is absent, so a first run is fine.
        File.Delete(Path.Combine(OneTouch, "packages_info.xml"));
    }

    public void Dispose()
    {
        // A value that did not exist before is deleted rather than written back. The false
        // argument means DeleteValue does not throw if the value is already gone.
        if (_value == null)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\CALTETIX\NECPC Settings", true))
            {
                key.DeleteValue(Value, false);
            }
        }
        else
        {
            Registry.SetValue(Key, Value, _value);
        }
        // Setting a variable to null removes it, so variables that were unset go back to unset.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("EVRITRA_PACKAGES_DIR", _packages);
    }

    // Runs the program's Main and returns what it printed.
    public static string Run(string program, params string[] args)
    {
        TextWriter stdout = Console.Out;
        var output = new StringWriter();
        // The finally block puts stdout back even when Main throws. Such an exception reaches the
        // caller wrapped in a TargetInvocationException.
        Console.SetOut(output);
        try
        {
            // The assembly is loaded by its simple name, and args is passed as the one string[]
            // parameter, so Main must take string[].
            Assembly.Load(program).EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return output.ToString();
    }
}

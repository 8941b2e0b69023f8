/*
 * Tests PackagesManagerApp, which reads AppxManifest.xml files under the package folder and writes
 * the visible apps to packages_info.xml in OneTouch. It also copies each app's logo there as
 * packageLogo_N.png, with N counting the written apps from 0. Package builds one package folder
 * for a test, and Scan runs the program and flattens each written Package element. The tests cover
 * which apps are kept or dropped, the order in which logo files are searched, how colours are
 * converted, naming through a dependency, and printing an install path for a family name. Each
 * test runs inside StoreAppMachine, so it starts from an empty package folder and no
 * packages_info.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class PackagesManagerTests
{
    // Installs a package of one application whose VisualElements carry the attributes; each file
    // holds its own relative path.
    static string Package(string fullName, string appId, string visualElements, params string[] files)
    {
        string dir = Path.Combine(StoreAppMachine.Packages, fullName);
        Directory.CreateDirectory(dir);
        // visualElements is pasted raw into the VisualElements tag, so callers quote its
        // attributes with single quotes. An empty string leaves the element with no attributes at
        // all.
        File.WriteAllText(Path.Combine(dir, "AppxManifest.xml"),
            "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10' xmlns:uap='http://schemas.microsoft.com/appx/manifest/uap/windows10'>" +
            "<Applications><Application Id='" + appId + "'><uap:VisualElements " + visualElements + " /></Application></Applications></Package>");
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            // Because each file holds its own relative path, reading a copied logo tells which
            // source file the program picked.
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        return dir;
    }

    // Runs the scan; each written app as "DisplayName|Logo|BackgroundColor|AppUserModelID".
    static string[] Scan()
    {
        StoreAppMachine.Run("PackagesManagerApp");
        string file = Path.Combine(StoreAppMachine.OneTouch, "packages_info.xml");
        // A missing packages_info.xml counts as no apps instead of failing the test.
        return !File.Exists(file) ? new string[0] : XDocument.Load(file).Root.Elements("Package")
            .Select(p => string.Join("|", p.Elements().Select(e => e.Value))).ToArray();
    }

    static string Logo(int n)
    {
        // Copied logos land under Images/StoreApp in OneTouch, and N follows the order in which
        // apps were written.
        return File.ReadAllText(Path.Combine(StoreAppMachine.OneTouch, "Images/StoreApp/packageLogo_" + n + ".png"));
    }

    [Fact]
    public void Scan_WritesTheVisibleAppsWithTheirLogos()
    {
        using (new StoreAppMachine())
        {
            Package("Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe", "App", @"DisplayName='Notes' BackgroundColor='orange' Square44x44Logo='Assets\Logo.png'", "Assets/Logo.scale-100.png");
            Package("Contoso.Helper_1.0.0.0_x64__8wekyb3d8bbwe", "App", @"DisplayName='Helper' AppListEntry='none' Square44x44Logo='Assets\Logo.png'", "Assets/Logo.png");
            Package("Microsoft.WindowsCalculator_10.0.0.0_x64__8wekyb3d8bbwe", "App", @"DisplayName='ms-resource:AppName' BackgroundColor='#0063B1' Square44x44Logo='Assets\Logo.png'", "Assets/Logo.png");

            // Helper is dropped because of AppListEntry='none'. The colour 'orange' becomes
            // #FFFFA500, and a '#' colour passes through unchanged. The ms-resource display name
            // of the second package comes out as Calculator.
            Assert.Equal(new[]
            {
                "Notes|packageLogo_0.png|#FFFFA500|Contoso.Notes_8wekyb3d8bbwe!App",
                "Calculator|packageLogo_1.png|#0063B1|Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"
            }, Scan());
            // Notes declares Assets\Logo.png, but only the scale-100 variant exists, and that
            // variant is the file copied.
            Assert.Equal("Assets/Logo.scale-100.png", Logo(0));
            Assert.Equal("Assets/Logo.png", Logo(1));
        }
    }

    [Theory]
    [InlineData("Assets/Logo.png", "Assets/Logo.png")]                              // as declared, '/' turned into '\'
    [InlineData(@"Assets\Logo.png", "Assets/Logo.contrast-standard_scale-100.png")] // qualified, beside it
    [InlineData(@"Assets\Logo.png", "images/Logo.png")]
    [InlineData(@"Assets\Logo.png", "images/scale-80/Logo.png")]
    [InlineData(@"Assets\Logo.png", "Assets/Tiles/Logo.png")]                       // anywhere in the top folder
    [InlineData(@"Assets\Logo.png", "Assets/Tiles/Logo.targetsize-32.png")]         // qualified, in the top folder
    [InlineData(@"Assets\Logo.png", "Other/Logo.scale-200.png")]                   // qualified, anywhere
    [InlineData(@"Assets\Logo.png", "Assets/Other.png")]                            // none: the app is left out
    public void Scan_SearchesTheLogoStepByStep(string declared, string onDisk)
    {
        using (new StoreAppMachine())
        {
            // The full name ends in "__p", which gives the family Contoso.Notes_p.
            Package("Contoso.Notes_1.0.0.0_x64__p", "App", "DisplayName='Notes' Square44x44Logo='" + declared + "'", onDisk);

            string[] apps = Scan();

            // Only Assets/Other.png matches no search step, and in that case the app is left out
            // instead of being written without a logo.
            Assert.Equal(onDisk == "Assets/Other.png" ? 0 : 1, apps.Length);
            if (apps.Length == 1)
            {
                Assert.Equal(onDisk, Logo(0));
            }
        }
    }

    [Theory]
    [InlineData("Contoso.Other", "App", "DisplayName='ms-resource:AppName'", null)] // not in ReservedPackageInfo.xml
    [InlineData("App.Contoso", "App", "DisplayName='Filtered'", null)]
    [InlineData("Contoso.Blue", "App", "DisplayName='Blue' BackgroundColor='Transparent'", "Blue|#0078D7")]
    [InlineData("winstore", "Windows.Store", "DisplayName='Store' BackgroundColor='red'", "Store|#008A00")] // adjusted
    public void Scan_KeepsAppsAndColoursByTheRules(string name, string appId, string visualElements, string expected)
    {
        using (new StoreAppMachine())
        {
            // Every package gets a logo it can find, so only the rule under test decides whether
            // the app is kept.
            Package(name + "_1_x64__p", appId, visualElements + @" Square44x44Logo='Assets\Logo.png'", "Assets/Logo.png");

            // The expected text gets the logo inserted and the user model id appended. For
            // example, "Blue|#0078D7" with name Contoso.Blue becomes
            // "Blue|packageLogo_0.png|#0078D7|Contoso.Blue_p!App": the name, then the part after
            // "__", then '!' and the app id.
            Assert.Equal(expected == null ? new string[0] : new[] { expected.Replace("|", "|packageLogo_0.png|") + "|" + name + "_p!" + appId }, Scan());
        }
    }

    [Fact]
    public void Scan_NamesADependencysAppByTheDependencysFamily()
    {
        using (new StoreAppMachine())
        {
            Package("Contoso.Dep_1_x64__d", "Dep", @"DisplayName='Dep' Square44x44Logo='Assets\Logo.png'", "Assets/Logo.png");
            // The main package has only a hidden app and no logo files. Its dependency on
            // Contoso.Dep is added by editing the manifest text afterwards.
            string main = Path.Combine(Package("Contoso.Main_1_x64__m", "App", "AppListEntry='none'"), "AppxManifest.xml");
            File.WriteAllText(main, File.ReadAllText(main).Replace("<Applications>", "<Dependencies><PackageDependency Name='Contoso.Dep' /></Dependencies><Applications>"));

            // Both entries carry the dependency's name, family and app id: one comes from the
            // dependency's own folder and one from the main package through its PackageDependency.
            // Each entry gets its own logo copy, and the colour field is empty because none was
            // declared.
            Assert.Equal(new[] { "Dep|packageLogo_0.png||Contoso.Dep_d!Dep", "Dep|packageLogo_1.png||Contoso.Dep_d!Dep" }, Scan());
        }
    }

    [Theory]
    [InlineData("10.0", 0)]
    [InlineData("6.3", 1)] // only the Windows 10 list holds it
    public void Scan_LeavesOutTheWindowsVersionsFilterList(string windows, int kept)
    {
        // _OSVersion is a private static cache in CUtility. It is cleared before the run so the
        // version set here is used, and cleared again so later tests do not inherit it.
        FieldInfo cached = typeof(PackagesManagerApp.CUtility).GetField("_OSVersion", BindingFlags.NonPublic | BindingFlags.Static);
        using (new StoreAppMachine())
        {
            Environment.SetEnvironmentVariable("EVRITRA_WINDOWS_VERSION", windows);
            cached.SetValue(null, "");
            try
            {
                Package("Microsoft.SkypeApp_14.0.0.0_x64__kzf8qxf38zg5c", "App", @"DisplayName='Skype' Square44x44Logo='Assets\Logo.png'", "Assets/Logo.png");

                // Under 10.0 this package is filtered out, and under 6.3 it is kept.
                Assert.Equal(kept, Scan().Length);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVRITRA_WINDOWS_VERSION", null);
                cached.SetValue(null, "");
            }
        }
    }

    [Theory]
    [InlineData("Contoso.Notes_8wekyb3d8bbwe", true)]
    [InlineData("Contoso.Nothing_8wekyb3d8bbwe", false)]
    [InlineData("App.Contoso_8wekyb3d8bbwe", false)]
    public void Start_WithAFamilyPrintsItsInstallPath(string family, bool printed)
    {
        using (new StoreAppMachine())
        {
            // No logo files are needed, since only the install path is printed.
            string notes = Package("Contoso.Notes_1.0.0.0_x64__8wekyb3d8bbwe", "App", "");
            string filtered = Package("App.Contoso_1.0.0.0_x64__8wekyb3d8bbwe", "App", "");

            string output = StoreAppMachine.Run("PackagesManagerApp", family);

            // Lines are split on '\n' and trimmed to drop any '\r'. FirstOrDefault yields null
            // when no such line was printed, which happens for an unknown family and also for
            // App.Contoso, even though its package exists.
            Assert.Equal(printed ? "InstalledLocation.Path=" + notes : null,
                output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("InstalledLocation")));
        }
    }
}

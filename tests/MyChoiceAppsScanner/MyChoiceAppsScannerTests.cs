/*
 * Runs the MyChoiceAppsScanner program's Main inside a StoreAppMachine scope and checks two
 * things. The first is how Predefinition.xml, found beside the test assembly, reaches the user
 * copy in the OneTouch folder. The second is how each FixedApp entry is printed as "id path valid=
 * stored= storeApp=". The last test overwrites the bundled file and puts its old text back in
 * finally, so the other tests still read the original entries.
 */
using System;
using System.IO;
using Xunit;

public class MyChoiceAppsScannerTests
{
    /// <summary>
    /// The bundled file is looked up in the test assembly's own folder, so it has to be deployed
    /// next to the tests.
    /// </summary>
    static readonly string Bundled = Path.Combine(Path.GetDirectoryName(typeof(MyChoiceAppsScannerTests).Assembly.Location), "Predefinition.xml");
    static readonly string UserCopy = Path.Combine(StoreAppMachine.OneTouch, "Predefinition.xml");

    [Fact]
    public void Start_CopiesThePredefinitionAndPrintsItsFixedApps()
    {
        using (new StoreAppMachine())
        {
            // Without a user copy, the program has nothing to compare dates against and has to
            // copy the file.
            File.Delete(UserCopy);

            string output = StoreAppMachine.Run("MyChoiceAppsScanner");

            Assert.Equal(File.ReadAllText(Bundled), File.ReadAllText(UserCopy));
            // Contains checks just this one entry, whose id is 2, so the other entries of the
            // bundled file may print in any form.
            Assert.Contains("2 Microsoft.WindowsCalculator_8wekyb3d8bbwe!App valid=True stored=False storeApp=True", output);
        }
    }

    [Theory]
    [InlineData(-1, true)]
    [InlineData(1, false)]
    public void Start_ReplacesTheUserCopyOnlyWhenTheBundledOneIsNewer(int userCopyYearsLater, bool replaced)
    {
        using (new StoreAppMachine())
        {
            File.WriteAllText(UserCopy, "mine");
            // With -1 the user copy is a year older than the bundled file, so it is replaced and
            // no longer reads "mine". With +1 it is newer and is kept.
            File.SetLastWriteTime(UserCopy, File.GetLastWriteTime(Bundled).AddYears(userCopyYearsLater));

            StoreAppMachine.Run("MyChoiceAppsScanner");

            Assert.Equal(replaced, File.ReadAllText(UserCopy) != "mine");
        }
    }

    [Fact]
    public void Start_ReadsTheFlagsTrimmedAndSkipsAnIdThatIsNoNumber()
    {
        string bundled = File.ReadAllText(Bundled);
        try
        {
            // AppId 'x' is not a number, so that entry is skipped even though all of its flags are
            // true. ' TRUE ' reads as True once trimmed, while 'yes' is no boolean and reads as
            // False.
            File.WriteAllText(Bundled, "<P><MyChoiceApList><FixedApps>" +
                "<FixedApp AppId='x' AppPath='skipped' AppValid='true' AppStored='true' WinStoreAp='true'/>" +
                "<FixedApp AppId='7' AppPath='a.exe' AppValid=' TRUE ' AppStored='yes' WinStoreAp='False'/>" +
                "</FixedApps></MyChoiceApList></P>");
            using (new StoreAppMachine())
            {
                // Comparing the whole output proves that only the entry with id 7 was printed.
                Assert.Equal("7 a.exe valid=True stored=False storeApp=False" + Environment.NewLine, StoreAppMachine.Run("MyChoiceAppsScanner"));
            }
        }
        finally
        {
            File.WriteAllText(Bundled, bundled);
        }
    }
}

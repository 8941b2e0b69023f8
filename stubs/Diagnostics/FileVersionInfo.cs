// Stand-in for the version of Windows (the host), which CUtility reads as the product version of
// the system folder's ntdll.dll. Compiled into PackagesManagerApp only (not into Stubs.dll): every
// file answers "major.minor" from EVRITRA_WINDOWS_VERSION, 10.0 when it is unset.
namespace System.Diagnostics
{
    internal class FileVersionInfo
    {
        public int ProductMajorPart { get; private set; }
        public int ProductMinorPart { get; private set; }

        public static FileVersionInfo GetVersionInfo(string fileName)
        {
            Version version = Version.Parse(Environment.GetEnvironmentVariable("EVRITRA_WINDOWS_VERSION") ?? "10.0");
            return new FileVersionInfo { ProductMajorPart = version.Major, ProductMinorPart = version.Minor };
        }
    }
}

/*
 * Resolves the file-system locations this tool needs and performs a few system queries. These are
 * the OS version from the system ntdll.dll, the LES package family name from the registry, that
 * package's LocalState folder, the logo output folder, the reserved-package XML path, the log path
 * and the installed locations of packages. Most methods return an empty string, or false, after
 * logging any exception instead of throwing it. The OS version and the storage folder are cached
 * in static fields. They are cached only once they are non-empty, so a failed lookup is retried on
 * the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;


using Windows.Management.Deployment;
using Windows.ApplicationModel;
using System.Security.Principal;

namespace PackagesManagerApp
{
    public class CUtility
    {
        /// <summary>
        /// Cached result of GetLESMetroAppStorageDir. An empty value means it is not resolved yet.
        /// </summary>
        private static string _LESMetroAppStorageDir = "";
        /// <summary>
        /// Cached "major.minor" result of GetOSVersion. An empty value means it is not resolved
        /// yet.
        /// </summary>
        private static string _OSVersion = "";

        public CUtility()
        {
        }

        public static string GetOSVersion()
        {
            // The empty check means a failed read leaves the cache empty, so the next call tries
            // the file again.
            if( _OSVersion.Equals("") )
            {
                try
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\ntdll.dll");
                    // Only the product major and minor parts are kept. For example, product
                    // version 10.0.x.y becomes "10.0".
                    _OSVersion = info.ProductMajorPart + "." + info.ProductMinorPart;
                    Logger.Log(Logger.LogSeverity.Information, "GetOSVersion =  ", _OSVersion);
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "GetOSVersion failed, error<{0}>", ex.Message);
                }
            }

            return _OSVersion;
        }

        public static string LESPackageFamilyName
        {
            get
            {
                // Not cached, so every read goes back to the registry.
                return GetLESPackageFamilyName();
            }
        }

        private static string GetLESPackageFamilyName()
        {
            string familyName = "";
            try
            {
                // The registry value is an app user model ID. RegHelper returns "" if the key or
                // value is missing.
                familyName = RegHelper.GetHKLMRegValue(CDefinition.REG_SUBKEY_NECPC, CDefinition.REG_ENTRY_SETTING_LES_APPUSERMODELID);
                //Eliminate !App to get package familyName
                if (!familyName.Equals(""))
                {
                    // Keeps everything before the last '!'. For example, "Fam_x!App" becomes
                    // "Fam_x". If there is no '!', LastIndexOf gives -1 and Substring throws. The
                    // catch then logs the error and the unstripped value is returned.
                    familyName = familyName.Substring(0, familyName.LastIndexOf('!'));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetLESPackageFamilyName failed, error<{0}>", ex.Message);
            }

            return familyName;
        }

        public static string GetLESMetroAppStorageDir()
        {
            if (_LESMetroAppStorageDir.Equals(""))
            {
                try
                {
                    // Per-user package data lives under %LOCALAPPDATA%\Packages, with one folder
                    // per package family.
                    string metroAppBasicDir = GetLocalAppdataPath() + @"\Packages";
                    DirectoryInfo basicDir = new DirectoryInfo(metroAppBasicDir);
                    if (basicDir.Exists)
                    {
                        string familyName = LESPackageFamilyName;
                        
                        // The family name is used as a search pattern over the direct children
                        // only. Only the first match is used.
                        FileSystemInfo[] fileInfos = basicDir.GetFileSystemInfos(familyName, SearchOption.TopDirectoryOnly);
                        if (fileInfos.Length > 0)
                        {
                            // A match that is a file rather than a directory gives null here, and
                            // the cache stays empty.
                            DirectoryInfo finalDir = fileInfos[0] as DirectoryInfo;
                            if (finalDir != null)
                            {
                                // Builds Packages\<folder name>\LocalState. This is the value
                                // later checked by StoreAppMgr and combined with the logo
                                // subdirectory.
                                _LESMetroAppStorageDir = metroAppBasicDir + "\\" + finalDir.Name + "\\LocalState";
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "GetLESMetroAppStorageDir failed, error<{0}>", ex.Message);
                }
            }

            return _LESMetroAppStorageDir;
        }

        public static string GetReservedPackageInfoFullFilePath()
        {
            string filePath = "";
            try
            {
                // Uses the folder of the running assembly. If this throws, the method returns ""
                // rather than a bare file name.
                filePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                filePath += @"\ReservedPackageInfo.xml";
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetReservedPackageInfoFullFilePath failed, error<{0}>", ex.Message);
            }

            return filePath;
        }

        public static string GetLocalAppdataPath()
        {
            string path = "";
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetLocalAppdataPath failed, error<{0}>", ex.Message);
            }


            return path;
        }

        public static string GetMetroAppLogoOutputDir()
        {
            string path = "";
            try
            {
                string storageDir = GetLESMetroAppStorageDir();
                string subdir = GetMetroAppLogoOutputSubdir();
                // If the storage folder is empty, Path.Combine returns just the relative
                // subdirectory.
                path = Path.Combine(storageDir, subdir);
                if (!Directory.Exists(path))
                {
                    // The path is returned even if creation fails, because that failure is logged
                    // inside the called method.
                    CreateMetroAppLogoOuputDir();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetMetroAppLogoOutputDir failed, error<{0}>", ex.Message);
            }

            return path;
        }


        public static void CreateMetroAppLogoOuputDir()
        {
            try
            {
                string storageDir = GetLESMetroAppStorageDir();
                string subdir = GetMetroAppLogoOutputSubdir();
                // The same combination that GetMetroAppLogoOutputDir computes, so both refer to
                // the same folder.
                string dir = Path.Combine(storageDir, subdir);
                if (!Directory.Exists(dir))
                {
                    int count = 0;
                    // Walks the backslash-separated prefixes of subdir. For "A\B\C", it creates
                    // "A" (index 1) and then "A\B" (index 3), and the loop stops when IndexOf
                    // returns -1. A leading backslash at index 0 ends the loop at once, since 0 >
                    // 0 fails.
                    int index = subdir.IndexOf(@"\", count);
                    string currDestDir;
                    while ( index > count)
                    {
                        currDestDir = subdir.Substring(0, index);
                        string fullCurrDir = Path.Combine(storageDir, currDestDir);
                        if (!Directory.Exists(fullCurrDir))
                        {
                            Directory.CreateDirectory(fullCurrDir);
                        }
                        // Resumes the search just past the separator that was found.
                        count = index + 1;
                        index = subdir.IndexOf(@"\", count);
                    }
                    // Creates the full path, including the last segment, which the loop never
                    // reaches.
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "CreateMetroAppLogoOuputDir failed, error<{0}>", ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when an exception is caught. A missing source file copies nothing and
        /// still returns true.
        /// </summary>
        public static bool CopyLogoFile(string destFolder, string destFileName, string srcFileFullPath)
        {
            bool result = true;

            try
            {
                if (!Directory.Exists(destFolder))
                {
                    Logger.Log(Logger.LogSeverity.Error, "opyLogoFile dest folder not exist", destFolder);
                    // This creates the configured logo output folder, not destFolder itself. So
                    // the copy below succeeds only when the two are the same folder.
                    CreateMetroAppLogoOuputDir();
                }

                if (File.Exists(srcFileFullPath))
                {
                    string destFilePath = Path.Combine(destFolder, destFileName);
                    if (File.Exists(destFilePath))
                    {
                        // Deletes any existing target before copying, and the copy is also told to
                        // overwrite.
                        File.Delete(destFilePath);
                    }

                    File.Copy(srcFileFullPath, destFilePath, true);
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.Log(Logger.LogSeverity.Error, "CopyLogoFile failed, error<{0}>", ex.Message);
            }

            return result;

        }

        public static string GetMetroAppLogoOutputSubdir()
        {
            return CDefinition.METRO_APP_LOGO_OUTPUT_SUBDIR;
        }

        public static string GetDebogLogFilePath()
        {
            string path = "";
            try
            {
                // A fixed relative path under the machine-wide common application data folder.
                path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\NEC\CALTETIX PCSettings\OneTouch\PackagesManagerApp.log";
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetDebogLogFilePath failed, error<{0}>", ex.Message);
            }
            return path;
        }


        public static void ExportPackageInstallPath(string packageFamilyName)
        {
            Console.WriteLine("PackageFamilyName=" + packageFamilyName);
            Logger.Log(Logger.LogSeverity.Error, "PackageFamilyName = ", packageFamilyName);
            try
            {
                // The package query is scoped to the current user's SID string.
                string user = WindowsIdentity.GetCurrent().User.ToString();
                PackageManager pkgMgr = new PackageManager();

                IEnumerable<Package> pkgList = pkgMgr.FindPackagesForUser(user, packageFamilyName);
                foreach (var pkg in pkgList)
                {
                    if (pkg != null)
                    {
                        // Takes the first four characters of both names. A name shorter than four
                        // characters makes Substring throw, which ends the loop in the catch
                        // below.
                        string namePrefix = pkg.Id.Name.Substring(0, "App.".Length);
                        string fullNamePrefix = pkg.Id.FullName.Substring(0, "App.".Length);
                        // The location is printed when either Name or FullName does not start with
                        // "App.". A package is skipped only when both do.
                        if (!namePrefix.Equals("App.") || !fullNamePrefix.Equals("App."))
                        {
                            if (pkg.InstalledLocation != null && pkg.InstalledLocation.Path != null)
                            {
                                Console.WriteLine("InstalledLocation.Path=" + pkg.InstalledLocation.Path);
                                Logger.Log(Logger.LogSeverity.Error, "InstalledLocation.Path = ", pkg.InstalledLocation.Path);
                            }
                        
                        }
                    }
                }

            }
            catch (Exception )
            {
                // Any exception in the lookup or the loop prints this same message, whatever its
                // cause.
                Console.WriteLine("Invalide PackageFamilyName,package not found");
                Logger.Log(Logger.LogSeverity.Error, "nvalide PackageFamilyName,package not found");


            }

        }
    }
}

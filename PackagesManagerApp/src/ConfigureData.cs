/*
 * Holds fixed lookup tables of package and application ids, path and registry constants, and the
 * types that carry per-application data from a detailed record to an XML export file.
 * BriefApplicationInfoAdapter copies four fields from each detailed record into an observable
 * list, then writes that list as XML to a file under the storage directory, retrying on failure.
 * Logger is a lazily created static front that does nothing until Setup is called. After Setup it
 * forwards to LoggerEx, which writes to a rolling text file only when a registry-derived minimum
 * severity allows it.
 */
using System;
using System.IO;
using System.Xml;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace PackagesManagerApp
{
	/// <summary>
	/// Static tables keyed by package name plus application id. A package name may appear more than
	/// once with different application ids, as the desktop-suite entries do. Each getter returns
	/// the shared array itself, so a change to an element is seen by every caller.
	/// </summary>
	class ConfigureData
	{
		/// <summary>
		/// Package and application id pairs for the older platform. The newer-platform list repeats
		/// all five of these and adds more.
		/// </summary>
		static ReservedPackageInformation [] _packagesInformationForFilterWin81 =
			new ReservedPackageInformation [] {
				new ReservedPackageInformation("CheckPoint.VPN", "App", "" ),
				new ReservedPackageInformation("f5.vpn.client", "App", "" ),
				new ReservedPackageInformation("JuniperNetworks.JunosPulseVpn", "App", "" ),
				new ReservedPackageInformation("SonicWALL.MobileConnect", "App", "" ),
				new ReservedPackageInformation("AdobeSystemsIncorporated.AdobeReader", "App", "" ),
		};

		public static ReservedPackageInformation[] PackageInformationForFilterWin81
		{
			get { return _packagesInformationForFilterWin81; }
	 	}

		/// <summary>
		/// Package and application id pairs for the newer platform. Some package names carry a
		/// trailing suffix after an underscore and others do not, so a lookup only matches
		/// whichever form the caller compares against. Every display-name override here is empty.
		/// </summary>
		static ReservedPackageInformation[] _packagesInformationForFilterWin10 =
			new ReservedPackageInformation []
			{
				new ReservedPackageInformation("CheckPoint.VPN", "App", ""),
				new ReservedPackageInformation("f5.vpn.client", "App", ""),
				new ReservedPackageInformation("JuniperNetworks.JunosPulseVpn", "App", ""),
				new ReservedPackageInformation("SonicWALL.MobileConnect", "App", ""),
				new ReservedPackageInformation("AdobeSystemsIncorporated.AdobeReader", "App", ""),
				new ReservedPackageInformation("Microsoft.AccountsControl", "App", ""),
				new ReservedPackageInformation("Microsoft.AAD.BrokerPlugin", "App", ""),
				new ReservedPackageInformation("Microsoft.WindowsDefaultLockScreen", "LockApp", ""),
				new ReservedPackageInformation("Microsoft.XboxGameCallableUI", "Microsoft.XboxGameCallableUI", ""),
				new ReservedPackageInformation("Microsoft.XboxIdentityProvider", "Microsoft.XboxIdentityProvider", ""),
				new ReservedPackageInformation("Microsoft.SkypeApp", "App", ""),
				new ReservedPackageInformation("Microsoft.Windows.SecondaryTileExperience", "App", ""),
				new ReservedPackageInformation("Microsoft.StorePurchaseApp", "App", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop", "Microsoft.Office.Desktop.XMLEditVerbHandler.x86", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop", "ProtocolHandler", ""),
				new ReservedPackageInformation("Microsoft.MPEG2VideoExtension", "App", ""),
				new ReservedPackageInformation("Microsoft.XboxGameOverlay", "App", ""),
				new ReservedPackageInformation("InputApp", "App", ""),
				new ReservedPackageInformation("Microsoft.HEVCVideoExtension", "App", ""),
				new ReservedPackageInformation("Windows.CBSPreview", "Microsoft.Windows.CBSPreview", ""),
				new ReservedPackageInformation("Microsoft.Win32WebViewHost", "Win32WebViewHost", ""),
				new ReservedPackageInformation("Microsoft.XboxGamingOverlay", "App", ""),
				new ReservedPackageInformation("Microsoft.WebMediaExtensions", "App", ""),
				new ReservedPackageInformation("Microsoft.Wallet", "App", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "Microsoft.Office.Desktop.OsfInstaller", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "MsoSync", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "SelfCert", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "UploadCenter", ""),
				new ReservedPackageInformation("Microsoft.LanguageExperiencePackja-jp_8wekyb3d8bbwe", "App", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "Microsoft.OutlookDesktopIntegration", ""),
				new ReservedPackageInformation("Microsoft.Office.Desktop_8wekyb3d8bbwe", "Microsoft.Office.Desktop.SDXHelper", ""),
				new ReservedPackageInformation("Microsoft.EdgeDevtoolsPlugin_cw5n1h2txyewy", "App", "")
			};

		public static ReservedPackageInformation[] PackageInformationForFilterWin10
	 	{
		 	get { return _packagesInformationForFilterWin10; }
 		}

		/// <summary>
		/// Fixed background colors per package and application id. Values are "#RRGGBB" strings,
		/// except one entry that uses the word "transparent" instead of a color.
		/// </summary>
		static AdjustApplicationBackgroundColor [] _adustApplicationBackgroundColor =
			new AdjustApplicationBackgroundColor []
			{
				new AdjustApplicationBackgroundColor("FileManager", "Microsoft.Windows.FileManager", "#0A56BF"),
				new AdjustApplicationBackgroundColor("FileManager", "Microsoft.Windows.PhotoManager", "#008299"),
				new AdjustApplicationBackgroundColor("windows.immersivecontrolpanel", "microsoft.windows.immersivecontrolpanel", "transparent"),
				new AdjustApplicationBackgroundColor("winstore", "Windows.Store", "#008A00")
			};
		public static AdjustApplicationBackgroundColor [] AdustApplicationBackgroundColor
		{
			get { return _adustApplicationBackgroundColor; }
		}

		/// <summary>
		/// Fixed logo paths per package and application id. The paths are relative and use
		/// backslash separators.
		/// </summary>
		static AdjustApplicationLogoPath[] _adjustApplicationLogoPath =
			new AdjustApplicationLogoPath []
			{
				new AdjustApplicationLogoPath("D00B1330.HiGrandMusicPlayer", "App", "Assets\\Square30x30Logo.scale-80.png"),
				new AdjustApplicationLogoPath("D00B1330.HiGrandMusicPlayerV2", "App", "Assets\\Square30x30Logo.scale-80.png"),
				new AdjustApplicationLogoPath("D00B1330.HiGrandMusicPlayerV3", "App", "Assets\\Square30x30Logo.scale-80.png"),
				new AdjustApplicationLogoPath("66F39667.LAVIE", "App", "Assets\\Square44x44Logo\\AppNameLargeTile.scale-200.png")
			};
		public static AdjustApplicationLogoPath[] AdjustApplicationLogoPath
		{
			get { return _adjustApplicationLogoPath; }
		}
	}

	/// <summary>
	/// The paths here are relative. METRO_APP_OUTPUT_FILE_PATH is appended to the storage directory
	/// with a "\\" separator by ExportDataToPackagesInfoXMLFile. The logo subdirectory already ends
	/// in a backslash, so a file name can be appended to it directly.
	/// </summary>
	class CDefinition
	{
		public const string BACKGROUND_COLOR_FOR_TRANSPARENT = "#0078D7";
		public const string REG_SUBKEY_NECPC = @"Software\CALTETIX\NECPC Settings";
		public const string REG_ENTRY_SETTING_LES_APPUSERMODELID = "LESAppUserModelId";
		public const string REG_ENTRY_SETTING_DEBUG_LOG = "DebugLogs";
		public const string DEBUG_LOG_FILE_PATH = @"CALTETIX\CALTETIX PCSettings\OneTouch\PackagesManagerApp.log";
		public const string METRO_APP_OUTPUT_FILE_PATH = @"NECPCSettingsData\OneTouch\packages_info.xml";
		public const string METRO_APP_LOGO_OUTPUT_SUBDIR = @"NECPCSettingsData\OneTouch\Images\StoreApp\";
		public const string RESERVED_PACKAGE_INFO_FILE_PATH = "ReservedPackageInfo.xml";
	}

	public class DetailApplicationInfo
	{
	 	public string Description;
		public string DisplayName;
		public string FamilyName;
		public string FullName;
		public string Name;
		public string Publisher;
		public string PublisherId;
		public string ResourceId;
		public string PublisherDisplayName;
		public string InstallLocation;
		public string SmallLogo;
		public string Logo;
		public string Square30x30Logo;
		public string Square44x44Logo;
		public string Square150x150Logo;
		public string Square70x70Logo;
		public string Square71x71Logo;
		public string Square310x310Logo;
		public string Square310x150Logo;

		public string LogoUsed;
		public string BackgroundColor;
		public string AppUserModelID;

		/// <summary>
		/// Sets every field to an empty string rather than leaving it null. This way the four
		/// fields SetData copies, and later writes as XML text, start out non-null.
		/// </summary>
		public DetailApplicationInfo()
		{
			Description = "";
			DisplayName = "";
			FamilyName = "";
			FullName = "";
			Name = "";
			Publisher = "";
			PublisherId = "";
			ResourceId = "";
			PublisherDisplayName = "";
			InstallLocation = "";
			SmallLogo = "";
			Logo = "";
			Square30x30Logo = "";
			Square44x44Logo = "";
			Square150x150Logo = "";
			Square70x70Logo = "";
			Square71x71Logo = "";
			Square310x310Logo = "";
			Square310x150Logo = "";

			LogoUsed = "";
			BackgroundColor = "";
			AppUserModelID = "";
		}
	}

	/// <summary>
	/// The four values written per Package element by the XML export.
	/// </summary>
	public class BriefApplicatinInfo
	{
		public string DisplayName;
		public string LogoUsed;
		public string BackgroundColor;
		public string AppUserModelID;

		public BriefApplicatinInfo(string displayName, string logoUsed, string backgroundColor, string appUserModelID)
		{
			DisplayName = displayName;
			LogoUsed = logoUsed;
			BackgroundColor = backgroundColor;
			AppUserModelID = appUserModelID;
		}
	}

	public class BriefApplicationInfoAdapter
	{
		/// <summary>
		/// Created once per adapter. SetData clears it and refills it; it is never replaced.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<BriefApplicatinInfo> BriefAppInfoList =
            new System.Collections.ObjectModel.ObservableCollection<BriefApplicatinInfo>();

        public BriefApplicationInfoAdapter()
        {
            BriefAppInfoList.Clear();
        }

        /// <summary>
        /// Replaces the list contents with one brief record per non-null entry, keeping the input
        /// order. Null entries are skipped. A null collection makes the foreach throw
        /// NullReferenceException after the list has already been cleared.
        /// </summary>
        public void SetData(System.Collections.ObjectModel.ObservableCollection<DetailApplicationInfo> applicationInformationList)
        {
            BriefAppInfoList.Clear();
            foreach (DetailApplicationInfo infoTemp in applicationInformationList)
            {
                if (infoTemp != null)
                {
                    BriefApplicatinInfo info =
                        new BriefApplicatinInfo(
                            infoTemp.DisplayName,
                            infoTemp.LogoUsed,
                            infoTemp.BackgroundColor,
                            infoTemp.AppUserModelID);

                    BriefAppInfoList.Add(info);
                }
            }
        }

        /// <summary>
        /// Writes nothing when the list is empty or the document could not be started; in that case
        /// any existing file stays as it is. Otherwise it makes up to 10 attempts, waiting 1000 ms
        /// on the calling thread after each failure, so a fully failing export blocks for about 10
        /// seconds and then returns without throwing.
        /// </summary>
        public void ExportDataToPackagesInfoXMLFile()
        {
            XmlDocument xmlDoc = ConstractXmlDocumentForExport();
            if (xmlDoc != null)
            {
			 	for (int index = 0; index < 10; ++index)
               	{
                   	bool isExport = false;
                   	try
                   	{
                       	string filePath = CUtility.GetLESMetroAppStorageDir() + "\\" + CDefinition.METRO_APP_OUTPUT_FILE_PATH;
                       	// File.OpenWrite does not truncate an existing file. Deleting first keeps
                       	// a shorter new document from leaving trailing bytes of the old one. If
                       	// the delete succeeds but the write keeps failing, no file is left after
                       	// the last attempt.
                       	if (System.IO.File.Exists(filePath))
                        {
                           	System.IO.File.Delete(filePath);
                       	}

                       	using (System.IO.FileStream outputStream = System.IO.File.OpenWrite(filePath))
                       	{
                       	    xmlDoc.Save(outputStream);
                       	    outputStream.Flush();
                       	    outputStream.Close();
                       	}
                       	isExport = true;
                   	}
                   	catch (Exception ex)
                   	{
					    // Failures are logged at Information severity, so they appear only when
					    // the configured minimum lets Information through.
					    Logger.Log(Logger.LogSeverity.Information, "EExportDataToPackagesInfoXMLFile failed, error<{0}>", ex.Message);
                       	System.Threading.Tasks.Task.Delay(1000).Wait();
                   	}

                   	if (isExport)
                   	{
                       	break;
                   	}
               	}

			 	xmlDoc = null;
            }

        }

		/// <summary>
		/// Builds Root, then one Package element per list entry, each holding DisplayName, Logo
		/// (taken from LogoUsed), BackgroundColor and AppUserModelID. For example, two entries give
		/// Root with two Package elements of four children each. Returns null for an empty list. If
		/// an exception occurs after the document is created, it logs the error and returns the
		/// document with the packages appended so far.
		/// </summary>
		XmlDocument ConstractXmlDocumentForExport()
		{
			XmlDocument xmlDoc = null;

			try
			{
				if(BriefAppInfoList.Count > 0)
				{
					xmlDoc = new XmlDocument();
					XmlElement root = xmlDoc.CreateElement("Root");
					xmlDoc.AppendChild(root);

					for(int i = 0; i < BriefAppInfoList.Count; ++i)
					{
						BriefApplicatinInfo applicationInfo = BriefAppInfoList[i];

						XmlElement package = xmlDoc.CreateElement("Package");
						root.AppendChild(package);
						
						XmlElement displayName = xmlDoc.CreateElement("DisplayName");
						XmlElement logo = xmlDoc.CreateElement("Logo");
						XmlElement backgroundColor = xmlDoc.CreateElement("BackgroundColor");
						XmlElement appUserModelId = xmlDoc.CreateElement("AppUserModelID");
						XmlText displayNameText = xmlDoc.CreateTextNode(applicationInfo.DisplayName);
						XmlText logoText = xmlDoc.CreateTextNode(applicationInfo.LogoUsed);
						XmlText backgroundColorText = xmlDoc.CreateTextNode(applicationInfo.BackgroundColor);
						XmlText appUserModelIdText = xmlDoc.CreateTextNode(applicationInfo.AppUserModelID);

						displayName.AppendChild(displayNameText);
						logo.AppendChild(logoText);
						backgroundColor.AppendChild(backgroundColorText);
						appUserModelId.AppendChild(appUserModelIdText);

						package.AppendChild(displayName);
						package.AppendChild(logo);
						package.AppendChild(backgroundColor);
						package.AppendChild(appUserModelId);
					}
				}
			}
			catch(Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "ConstractXmlDocumentForExport failed, error<{0}>", ex.Message);
			}

			return xmlDoc;
		}
	}

	/// <summary>
	/// Package name, application id and a display-name override, used by the ConfigureData filter
	/// tables.
	/// </summary>
	public class ReservedPackageInformation
	{
        public ReservedPackageInformation(String packagename, String applicationid, String hardcode_displayname)
        {
            PackageName = packagename;
            ApplicationId = applicationid;
            HardCodeDisplayName = hardcode_displayname;
        }

        public String PackageName;
        public String ApplicationId;
        public String HardCodeDisplayName;
    }

    /// <summary>
    /// Package name, application id and the background color string to use for that application.
    /// </summary>
    public class AdjustApplicationBackgroundColor
    {
        public AdjustApplicationBackgroundColor(String packagename, String applicationid, String hardcode_bgcolor)
        {
            PackageName = packagename;
            ApplicationId = applicationid;
            HardCodeBGColor = hardcode_bgcolor;
        }

        public String PackageName;
        public String ApplicationId;
        public String HardCodeBGColor;
    }

	/// <summary>
	/// Package name, application id and a logo path relative to the package.
	/// </summary>
	public class AdjustApplicationLogoPath
	{
		public AdjustApplicationLogoPath(String packagename, String applicationId, String hardcodelogopath)
		{
			PackageName = packagename;
			ApplicationId = applicationId;
			HardCodeLogoPath = hardcodelogopath;
		}

		public String PackageName;
		public String ApplicationId;
		public String HardCodeLogoPath;
	};

	/// <summary>
	/// Wraps a rolling text-file logger and adds two gates: the Enabled flag and a minimum severity
	/// read once from the registry in the constructor. Unless ignoreRegister is true, a missing or
	/// unreadable registry value blocks every message. The default roll-over of 3 * 1024 is 3072
	/// KB. An empty logDir selects the library's default log directory.
	/// </summary>
	class LoggerEx
	{
	 	public LoggerEx(string logIdentifier, int fileSizeRollOverKb = 3 * 1024, bool isEnabled = true, string logDir="", bool ignoreRegister = false)
	 	{
		 	_logger = new Evritra.Modern.Utilities.Services.Logging.TextFileLogger(
				String.IsNullOrEmpty(logDir) ? Evritra.Modern.Utilities.Services.Logging.Logger.LogDirectory.FullName : logDir,
				logIdentifier,
				fileSizeRollOverKb);

		 	this.Enabled = isEnabled;
		 	_ignoreRegister = ignoreRegister;
		 	if (!_ignoreRegister)
		 	{
			 	//Internalize registry setups on _minimumSeverites
				_minimumSeverity = GetRegisterSeverity(logIdentifier);
			}
		}

		/// <summary>
		/// Reads a value named after logIdentifier under HKLM\Software\CALTETIX\Modern\Logs. A value
		/// such as " 1 " is trimmed and becomes 1. Any read or parse error gives null instead of
		/// throwing.
		/// </summary>
		static Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity? GetRegisterSeverity(string logIdentifier)
		{
			Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity? severity = null;
			RegistryKey subKey = null;

			try
			{
				subKey = Registry.LocalMachine.OpenSubKey(@"Software\CALTETIX\Modern\Logs");

				if (subKey != null)
				{
					object obj = subKey.GetValue(logIdentifier);
					if (obj != null)
					{
						string val = obj.ToString();
						if (!String.IsNullOrWhiteSpace(val))
						{
							// A non-numeric value such as "high" makes Convert.ToInt32 throw, and
							// the catch turns that into null. The cast does not check that the
							// number is a defined member of the enum.
							severity = (Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity)Convert.ToInt32(val.Trim());
						}
					}
				}
			}
			catch(Exception)
			{
				severity = null;
			}
			finally
			{
				if (subKey != null) subKey.Dispose();
			}

			return severity;
		}

		public bool Enabled
		{
			set;
			get;
		}

		/// <summary>
		/// Returns true only when the message was passed to the file logger. It returns false when
		/// logging is disabled, the severity is filtered out, or logMsg is null.
		/// </summary>
		public bool Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity severity, string logMsg)
		{
		 	if (_logger != null && this.Enabled)
		 	{
			 	if (_logger != null && this.IsRegisterLogEnabled(severity))
			 	{
				 	if (logMsg != null)
				 	{
					 	_logger.Log(severity, logMsg);
					 	return true;
				 	}
			 	}
		 	}

		 	return false;
		}

		/// <summary>
		/// Formatting errors, such as a "{1}" placeholder with only one argument, are caught along
		/// with any error from the write. They produce a console line and a false result instead of
		/// an exception.
		/// </summary>
		public bool Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity severity, string format, params object[] args)
		{
			try
			{
				return this.Log(severity, String.Format(format, args));
			}
		 	catch(Exception)
		 	{
				Console.WriteLine("Log({0}) exception", severity);
			}
		 	
		 	return false;
		}

		/// <summary>
		/// Compares by the enum's underlying numbers. With a minimum of 2, severities numbered 0
		/// and 1 are dropped and 2 or higher pass. With ignoreRegister set, everything passes; with
		/// no registry value, nothing passes.
		/// </summary>
		bool IsRegisterLogEnabled(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity severity)
		{
		 	if (this._ignoreRegister) return true;

			if (!_minimumSeverity.HasValue) return false;
		 	if (severity < _minimumSeverity) return false;

			return _minimumSeverity.HasValue;
		}

		Evritra.Modern.Utilities.Services.Logging.TextFileLogger _logger;
		Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity? _minimumSeverity;
		bool _ignoreRegister;
	};

	/// <summary>
	/// Static entry point used across the program. Log calls made before Setup are silently
	/// dropped.
	/// </summary>
	public class Logger
	{
		Logger()
		{}

		static Logger _instance;
		/// <summary>
		/// Only the first call takes effect; later calls with another identifier or size are
		/// ignored. The LoggerEx it builds does not ignore the registry, so the registry minimum
		/// decides what is written.
		/// </summary>
		public static void Setup(string logIdentifier, int fileSizeRollOverKb=3*1024)
		{
			if (Instance._logger == null)
		 	{
				Instance._logger = new LoggerEx(logIdentifier, fileSizeRollOverKb);
		 	}
		}

		public enum LogSeverity
		{
			Information,
			Warning,
			Error,
			Critical
		}

		public static void Log(Logger.LogSeverity severity, string logMsg)
		{
		 	if(Instance._logger != null)
		 	{
				// The cast maps by underlying number: Information 0, Warning 1, Error 2, Critical
				// 3 become whichever library members share those values.
				Instance._logger.Log((Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity)severity, logMsg);
			}
		}

		public static void Log(Logger.LogSeverity severity, string format, params object[] args)
		{
			if (Instance._logger != null)
			{
				Instance._logger.Log((Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity)severity, format, args);
			}
		}

		/// <summary>
		/// Creates the single instance on first access from any static member.
		/// </summary>
		static Logger Instance { get { if (_instance == null) _instance = new Logger(); return _instance; } }
		LoggerEx _logger;
	};
}

/*
 * Lists the current user's installed app packages and reads each package's AppxManifest.xml. For
 * each visible application it builds one record holding the display name, tile color, identity
 * fields and a logo copied out to a numbered PNG. Scan drives a run: it loads reserved display
 * names from an XML file, queries PackageManager, walks every package after its dependencies, and
 * hands the collected records to BriefApplicationInfoAdapter for export. Manifest parsing, the
 * filter tables in ConfigureData and file-system logo searches are combined per application. An
 * application that fails a filter, lacks a display name or has no logo found is left out.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.Collections.Generic;
using System.Xml;
using System.Collections;
using System.Threading;
using System.Resources;
using System.Windows.Media;
using System.Threading.Tasks;

namespace PackagesManagerApp
{
	/// <summary>
	/// No member takes a lock while reading or appending to the fields below.
	/// </summary>
	class CPackagesManager
	{

		/// <summary>
		/// Counts the applications added to _appInfoList in the current query and is reset together
		/// with it, so it always equals the list count. GetLogo builds the output name
		/// packageLogo_{_appCount}.png from it.
		/// </summary>
		private int _appCount = 0;
		/// <summary>
		/// Created fresh by each Scan through ConstractPMObject before FindPackagesForCurrentUser
		/// uses it; it is null until Scan runs.
		/// </summary>
		private PackageManager _packageManager;
		/// <summary>
		/// Filled by ImportReservedPackageInfoFromXML and searched in order by
		/// GetReservedApplicationDisplayName, where the first entry matching PackageName and
		/// ApplicationId wins. Entries appended later therefore never shadow earlier ones.
		/// </summary>
		private List<ReservedPackageInformation> _reservedPackageInformation = new List<ReservedPackageInformation>();
		/// <summary>
		/// Result list for one query: a record enters only after passing every filter and getting a
		/// logo copied. ExportAllApplicatoinInfoToXMLFile passes it to the adapter, and as an
		/// ObservableCollection it raises change notifications on each Add and on Clear.
		/// </summary>
		private ObservableCollection<DetailApplicationInfo> _appInfoList = new ObservableCollection<DetailApplicationInfo>();

		/// <summary>
		/// Order matters: the reserved list must be loaded before the package loop, because
		/// GetDisplayName falls back to it when a manifest DisplayName is a resource reference. The
		/// export always runs, so a failed package query still writes a file with no entries.
		/// </summary>
		public void Scan()
		{
			Logger.Log(Logger.LogSeverity.Information, "ImportReservedPackageInfoFromXML...");
			// Entries are only added to _reservedPackageInformation, never cleared, so calling
			// Scan twice adds the reserved entries a second time.
			ImportReservedPackageInfoFromXML();

			_packageManager = ConstractPMObject();
			IEnumerable<Package> allUserPackages = FindPackagesForCurrentUser();

			Logger.Log(Logger.LogSeverity.Information, "LoopPackagesList...");
			LoopPackagesList(allUserPackages);

			Logger.Log(Logger.LogSeverity.Information, "ExportAllApplicatoinInfoToXMLFile...");
			ExportAllApplicatoinInfoToXMLFile();
		}

		/// <summary>
		/// Wraps construction so Scan gets a new PackageManager on each run; no options are set on
		/// it.
		/// </summary>
		private PackageManager ConstractPMObject()
		{
			PackageManager pm = new PackageManager();

			return pm;
		}

		// 取得現在使用者的所有
		private IEnumerable<Package> FindPackagesForCurrentUser()
		{
			Logger.Log(Logger.LogSeverity.Information, "FindPackagesForCurrentUser begin...");
			// The counter and list are reset here rather than in Scan, so each query starts
			// numbering logo files from packageLogo_0 again.
			_appCount = 0;
			_appInfoList.Clear();

			IEnumerable<Package> allUserPackages = null;

			try
			{
				// The query takes the user's SID string, not an account name. On any failure the
				// method returns null, and LoopPackagesList treats null as an empty list.
				string fullName = System.Security.Principal.WindowsIdentity.GetCurrent().User.ToString();
				allUserPackages = _packageManager.FindPackagesForUser(fullName);
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "FindPackagesForCurrentUser failed, error<{0}>", ex.Message);
			}

			Logger.Log(Logger.LogSeverity.Information, "FindPackagesForCurrentUser end...");
			return allUserPackages;
		}

		// 列舉所有應用程式並取得資訊
		private void LoopPackagesList(IEnumerable<Package> packages)
		{
			if (packages != null)
			{
				foreach (Package package in packages) // 列舉應用程式
				{
					if (package != null)
					{
						// Dependencies are read before the package itself, so applications
						// declared inside a dependency get lower logo numbers than the dependent
						// package's own applications. Nothing checks whether an AppUserModelID is
						// already in the list, so a dependency shared by several packages may have
						// its visible applications added once per dependent package.
						foreach (Package dependnecy in package.Dependencies)
						{
							GetDependencyInfomation(dependnecy, package);
						}

						// The package's own applications go through the same validation and
						// extraction as the dependency path, keyed by the package identity.
						GetPackageInfomation(package); // 取得資訊

						try
						{
							// The pause runs once per non-null package, after the dependencies and
							// the package are read; 200 packages add about 2 seconds to a scan.
							Task.Delay(10).Wait();      // 暫停10ms後才查詢下一個應用程式，以減緩讀取硬碟的次數
						}
						catch (Exception ex)
						{
							Logger.Log(Logger.LogSeverity.Error, "LoopPackagesList Thread.Sleep Exception<{0}>", ex.Message);
						}

					}
				}
			}
		}

		// 取得應用程式的相依性資訊
		private void GetDependencyInfomation(Package dependnecy, Package package)
		{
			// The same package filter as for top-level packages applies, and the manifest is read
			// from the dependency's own install folder. An exception while reading the path is
			// logged and only this dependency is skipped.
			if (!IsValidPackage(dependnecy))
				return;

			try
			{
				string xmlFile = Path.Combine(dependnecy.InstalledLocation.Path, "AppxManifest.xml");
				XmlDocument xmlDom = GetAppxManifestXMLDomInterface(xmlFile);
				if (xmlDom != null)
				{
					GetDependencyInfoFromXMLDom(xmlDom, dependnecy, package);
					xmlDom = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetPackageInfomation failed, error{0}", ex.Message);
			}
		}

		// 取得應用程式資訊
		private void GetPackageInfomation(Package package)
		{
			// Rejected packages (names with an App. prefix, designer shadow-cache folders, no
			// install path) contribute nothing. An exception here is logged, and LoopPackagesList
			// continues with the next package.
			if (!IsValidPackage(package))
				return;

			try
			{
				string xmlFile = Path.Combine(package.InstalledLocation.Path, "AppxManifest.xml");
				XmlDocument xmlDom = GetAppxManifestXMLDomInterface(xmlFile);
				if (xmlDom != null)
				{
					GetInfomationFromXMLDom(xmlDom, package);
					xmlDom = null;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetPackageInfomation failed, error{0}", ex.Message);
			}
		}

		// 取得程式資訊XML組態檔中的Dom物件
		private XmlDocument GetAppxManifestXMLDomInterface(string file)
		{
			XmlDocument xDoc = new XmlDocument();
			// A null resolver means the manifest's external entities and DTDs are not fetched
			// while loading.
			xDoc.XmlResolver = null;

			try
			{
				// Any load or parse failure yields null, and callers then skip this package.
				xDoc.Load(file);
			}
			catch (Exception ex)
			{
				xDoc = null;
				Logger.Log(Logger.LogSeverity.Error, "GetAppxManifestXMLDomInterface failed, error<{0}>", ex.Message);
			}
			return xDoc;
		}

		// 取得相依性應用程式資訊
		private bool GetDependencyInfoFromXMLDom(XmlDocument xmlDom, Package dependency, Package package)
		{
			// Returns false only for a null document or a caught exception. An exception partway
			// through the loop abandons the remaining applications in this manifest but keeps
			// those already added.
			try
			{
				if (xmlDom == null)
					return false;

				// 取出Package下的子節點
				XmlNodeList packageChildNodes = GetPackageChildNodesList(xmlDom);

				// 取出Applications的
				XmlNodeList applicationNodeList = GetApplicationNodesList(packageChildNodes);

				// Null here means the manifest's Package element has no child named exactly
				// Applications (case-sensitive), so the manifest yields no applications.
				if (applicationNodeList != null)
				{
					// The child list can also hold comment nodes. For those, GetApplicationID
					// returns "" and GetDisplayName finds no VisualElements, so they are dropped
					// at the display-name check.
					for (int i = 0; i < applicationNodeList.Count; i++)
					{
						XmlNode applicationNode = applicationNodeList[i];
						if (applicationNode != null)
						{
							// An app is added only when it is visible, not filtered, has a
							// non-empty display name and a logo copied out. Failing any one of
							// these drops only that app and the loop goes on.
							DetailApplicationInfo appInfo = new DetailApplicationInfo();

							// Holds the Id attribute, or "" when it is missing. The AUMID is set
							// before any filter runs.
							string applicatinId = GetApplicationID(applicationNode);
							appInfo.AppUserModelID = GetAppUserModelID(dependency, applicatinId);

							// Hidden applications are skipped without a log entry and leave
							// _appCount unchanged.
							if (IsUwpVisable(applicationNode))
							{
								// The filter is applied to the dependency's own identity, so a
								// table entry has to name the dependency package, not the package
								// that depends on it.
								if (false == IsValidApplicationEx(dependency, applicatinId))
								{
									appInfo = null;
									continue;
								}

								// #2 DisplayName
								string displayName = GetDisplayName(applicationNode, dependency, applicatinId);
								// GetDisplayName returns "" when VisualElements is missing, or
								// when an ms-resource reference has no reserved name. Both cases
								// drop the application.
								if (!displayName.Equals(""))
								{
									appInfo.DisplayName = displayName;
								}
								else
								{
									appInfo = null;
									continue;
								}

								// #3 背景顏色
								appInfo.BackgroundColor = GetBackgroundColor(applicationNode, dependency, applicatinId);

								// #4 其他資訊
								GetApplicatinOtherInfo(dependency, ref appInfo);

								// #5 Logo
								if (GetLogo(applicationNode, dependency, applicatinId, ref appInfo))
								{
									// The count goes up only after a successful logo copy. GetLogo
									// names the file from the count before this increment, so
									// packageLogo_N.png belongs to the Nth added app, starting at
									// 0.
									_appCount++;
									_appInfoList.Add(appInfo);
								}
								else
								{
									appInfo = null;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetInfomationFromXMLDom failed, error<{0}>", ex.Message);
				return false;
			}

			return true;
		}

		// 取得應用程式的資訊
		private bool GetInfomationFromXMLDom(XmlDocument xmlDom, Package package)
		{
			// Follows the same sequence as GetDependencyInfoFromXMLDom: visibility, filter table,
			// display name, background color, identity fields, then logo. Here it runs with the
			// top-level package's identity, so both paths fill records the same way.
			try
			{
				if (xmlDom == null)
					return false;

				// 取出Package下的子節點
				XmlNodeList packageChildNodes = GetPackageChildNodesList(xmlDom);    

				// 取出Applications的
				XmlNodeList applicationNodeList = GetApplicationNodesList(packageChildNodes);

				if (applicationNodeList != null)
				{
					for (int i = 0; i < applicationNodeList.Count; i++)
					{
						XmlNode applicationNode = applicationNodeList[i];
						if (applicationNode != null)
						{

							DetailApplicationInfo appInfo = new DetailApplicationInfo();

							string applicatinId = GetApplicationID(applicationNode);
							appInfo.AppUserModelID = GetAppUserModelID(package, applicatinId);

							if (IsUwpVisable(applicationNode))
							{
								if (false == IsValidApplicationEx(package, applicatinId))
								{
									appInfo = null;
									continue;
								}

								// #2 DisplayName
								string displayName = GetDisplayName(applicationNode, package, applicatinId);
								if (!displayName.Equals(""))
								{
									appInfo.DisplayName = displayName;
								}
								else
								{
									appInfo = null;
									continue;
								}

								// #3 背景顏色
								appInfo.BackgroundColor = GetBackgroundColor(applicationNode, package, applicatinId);

								// #4 其他資訊
								GetApplicatinOtherInfo(package, ref appInfo);

								// #5 Logo
								if (GetLogo(applicationNode, package, applicatinId, ref appInfo))
								{
									_appCount++;
									_appInfoList.Add(appInfo);
								}
								else
								{
									appInfo = null;
								}

							}
						}
					}


				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetInfomationFromXMLDom failed, error<{0}>", ex.Message);
				return false;
			}

			return true;
		}

		// 取出Package下的子節點
		private XmlNodeList GetPackageChildNodesList(XmlDocument xmlDom)
		{
			if (xmlDom == null)
				return null;

			// GetElementsByTagName returns an empty list rather than null, so a manifest without
			// Package fails at index 0 and is caught by the caller's try.
			XmlNodeList packageNodeList = xmlDom.GetElementsByTagName("Package");
			XmlNodeList packageChildNodes = null;
			if (packageNodeList != null)
			{
				packageChildNodes = packageNodeList[0].ChildNodes;
			}

			return packageChildNodes;
		}

		// 取出Applications的
		private XmlNodeList GetApplicationNodesList(XmlNodeList packageChildNodeList)
		{
			// Only the first child named exactly Applications, compared case-sensitively, is used.
			// Its direct children are the Application elements.
			XmlNodeList applicationNodeList = null;
			if (packageChildNodeList != null)
			{
				for (int i = 0; i < packageChildNodeList.Count; i++)
				{
					XmlNode node = packageChildNodeList[i];
					if ((node != null) && (true == node.Name.Equals("Applications")))
					{
						applicationNodeList = node.ChildNodes;
						break;
					}
				}
			}
			return applicationNodeList;
		}

		// 取得某個node特定的子node
		private XmlNode GetChildNode(XmlNode pParentNode, string strChildNodeName)
		{
			// Compares the full qualified name, prefix included, ignoring case.
			// "uap:VisualElements" therefore does not match an unprefixed VisualElements element.
			// Returns the first match, or null.
			XmlNode pNode = null;
			if (pParentNode != null)
			{
				if (pParentNode.ChildNodes != null)
				{
					for (int i = 0; i < pParentNode.ChildNodes.Count; i++)
					{
						XmlNode node = pParentNode.ChildNodes[i];
						if ((node != null) && (true == node.Name.Equals(strChildNodeName, StringComparison.OrdinalIgnoreCase)))
						{
							pNode = node;
							break;
						}
					}
				}
			}
			return pNode;
		}

		// 取得應用程式ID
		private string GetApplicationID(XmlNode applicationNode)
		{
			// Attributes is null for non-element nodes; GetAttributeValue then catches the failure
			// and returns "".
			XmlAttributeCollection applicationAttrs = applicationNode.Attributes;
			string applicatinId = GetAttributeValue(applicationAttrs, "Id");
			return applicatinId;
		}

		// 判斷此應用程式是否會出現
		private bool IsUwpVisable(XmlNode applicationNode)
		{
			// 尋找"AppListEntry"的屬性值(AppListEntry="none"時，表示此應用程式不會出現，如：Microsoft.Windows.Cortana_8wekyb3d8bbwe!CortanaUI)
			XmlNode visualElementsNode = GetChildNode(applicationNode, "uap:VisualElements");
			// Only a child named uap:VisualElements is examined here. An application whose
			// VisualElements uses another prefix, or none, is treated as visible.
			if (visualElementsNode != null)
			{
				XmlAttributeCollection attrColl = visualElementsNode.Attributes;
				string AppListEntry = GetAttributeValue(attrColl, "AppListEntry");
				// GetAttributeValue returns "" for a missing attribute, so only an explicit "none"
				// hides the app.
				if (AppListEntry.Equals("none", StringComparison.OrdinalIgnoreCase))
					return false;
			}

			return true;
		}

		// 應用程式的ID
		private string GetAppUserModelID(Package package, string applicatinId)
		{
			// The result has the form FamilyName!Id, for example Contoso.App_abc123!App.
			return (package.Id.FamilyName + "!" + applicatinId);
		}

		// 應用程式的顯示名稱
		private string GetDisplayName(XmlNode applicationNode, Package package, string applicatinId)
		{
			string displayName = "";

			// GetChildNodeLikeName matches any child whose name contains VisualElements, so
			// uap:VisualElements and an unprefixed element both qualify; the first such child is
			// used.
			if (applicationNode != null)
			{
				// 尋找VisualElements屬性
				XmlNode visualElementsNode = GetChildNodeLikeName(applicationNode, "VisualElements");
				if (visualElementsNode != null)
				{
					XmlAttributeCollection attrColl = visualElementsNode.Attributes;
					displayName = GetAttributeValue(attrColl, "DisplayName");

					// 如果VisualElements屬性的DisplayName不正確
					if (IsDisplayNameAwareInAppxManifest(displayName) == false)
					{
						// For example, DisplayName="ms-resource:AppName" fails the check, and the
						// result becomes the reserved entry's name for this package Name and Id.
						// If there is no such entry the result is "", which makes the caller drop
						// the application.
						displayName = GetReservedApplicationDisplayName(package, applicatinId);
					}
				}
			}
			return displayName;
		}

		// 檢查DisplayName是否意識到AppxManifest.XML
		private bool IsDisplayNameAwareInAppxManifest(string DisplayName)
		{
			bool bRet = true;
			try
			{
				// The test is case-sensitive and looks anywhere in the string, so a value spelled
				// "MS-RESOURCE:..." counts as a literal display name.
				if (-1 != DisplayName.IndexOf("ms-resource", 0))
				{
					bRet = false;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "IsDisplayNameAwareInAppxManifest failed, error<{0}>", ex.Message);
			}

			return bRet;
		}

		// 應用程式的背景顏色
		private string GetBackgroundColor(XmlNode applicationNode, Package package, string applicatinId)
		{
			// Precedence runs from the manifest's BackgroundColor, to a non-empty override from
			// ConfigureData, to conversion of any value without '#' into ARGB text. For example,
			// "transparent" with no override becomes CDefinition.BACKGROUND_COLOR_FOR_TRANSPARENT,
			// while "#0078D7" passes unchanged. A missing VisualElements leaves "".
			string backgrondColor = "";

			try
			{
				if (applicationNode != null)
				{
					// 尋找VisualElements屬性
					XmlNode visualElementsNode = GetChildNodeLikeName(applicationNode, "VisualElements");
					if (visualElementsNode != null)
					{
						XmlAttributeCollection attrColl = visualElementsNode.Attributes;
						backgrondColor = GetAttributeValue(attrColl, "BackgroundColor");

						string adjustedBackgroundColor = GetAdjustedBackgroundColor(package, applicatinId);
						if (!adjustedBackgroundColor.Equals(""))
						{
							backgrondColor = adjustedBackgroundColor;
						}

						// Empty values also reach GetARGBBackgroundColor, where no color name
						// matches "", so they come back as "".
						if (backgrondColor.IndexOf("#") == -1)
						{
							backgrondColor = GetARGBBackgroundColor(backgrondColor);
						}

					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetBackgroundColor failed, error<{0}>", ex.Message);
			}

			return backgrondColor;
		}

		// 取得應用程式的其他資訊
		private void GetApplicatinOtherInfo(Package package, ref DetailApplicationInfo appInfo)
		{
			try
			{
				// If any line throws, for example when InstalledLocation fails, the later fields
				// keep their prior values, but the record still goes on to the logo step.
				appInfo.FamilyName = package.Id.FamilyName;							// #1 FamilyName
				appInfo.FullName = package.Id.FullName;								// #2 FullName
				appInfo.Name = package.Id.Name;											// #3 Name
				appInfo.Publisher = package.Id.Publisher;							// #4 Publisher
				appInfo.PublisherId = package.Id.PublisherId;					// #5 PublisherId
				appInfo.ResourceId = package.Id.ResourceId;						// #6 ResourceId
				appInfo.InstallLocation = package.InstalledLocation.Path;		// #7 InstallLocation
				appInfo.Description = package.Description;						// #8 Description
				appInfo.PublisherDisplayName = package.PublisherDisplayName;				// #9 PublisherDisplayName
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetApplicatinOtherInfo failed, error<{0}>", ex.Message);
			}

		}

		// 應用程式的Logo
		private bool GetLogo(XmlNode applicationNode, Package package, string applicatinId, ref DetailApplicationInfo appInfo)
		{
			// Six search steps run in order, and each step tries all nine candidates before the
			// next step begins. A weaker match for SmallLogo therefore never beats a stronger
			// match for a later candidate. The first candidate whose file is found and copied
			// returns true. A file that is found but fails to copy lets the search continue. The
			// method returns false when every step fails or an exception escapes a step.
			try
			{
				// Step 1 : 直接從組態檔中取得
				GetAllLogosInfo(applicationNode, ref appInfo);

				if (IsApplicationLogoPathNeedAdjust(package, applicatinId))
				{
					// The override replaces only SmallLogo. SmallLogo is first in the candidate
					// list, so the configured path is tried before any manifest logo.
					AdjustApplicationLogoPathInConfigureList(package, applicatinId, ref appInfo);
				}

				// There are nine candidates, with SmallLogo first. Attributes missing from the
				// manifest come back as "" and are skipped by each step's emptiness check.
				string[] optionalLogos = GetOptionLogs(ref appInfo);
				// Manifest paths may use '/'. They are turned into '\' here because the helpers
				// below split on '\'.
				CorrentWrongFileSerpator(optionalLogos);

				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						// Step 1 takes the manifest path as written, relative to the install
						// folder.
						string logoPickupPath = Path.Combine(package.InstalledLocation.Path, squareLogoRelativePath);
						if (true == File.Exists(logoPickupPath))
						{
							// The target name uses the current _appCount, so a failed copy
							// followed by a later success reuses the same name.
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							// CopyLogoFile receives the output folder, the target name and the
							// source path. Only its true result accepts the candidate; otherwise
							// the next candidate is tried.
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, logoPickupPath))
								return true;
						}
					}
				}

				// Step 2 : 嘗試著把尾巴的ScaleFactor位置砍掉
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						// Manifest paths usually name an unqualified file such as Logo.png, while
						// the disk holds qualified copies such as Logo.scale-100.png. This step
						// looks for those next to the declared path.
						string logoFileName = GetLogFileName(squareLogoRelativePath);
						string logoDir = GetLogDir(package, squareLogoRelativePath);
						// For example, Assets\Logo.png gives logoDir <install>\Assets\ and the
						// name Logo.png. The search tries Assets\Logo.scale-100.png, then
						// Assets\Logo.targetsize-32.png, and so on in FindMostMatchLogo's order.
						string fileFullPath = FindMostMatchLogo(logoDir, logoFileName, SearchOption.TopDirectoryOnly);

						if (!fileFullPath.Equals(""))
						{
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, fileFullPath))
								return true;
						}
					}
				}

				// Step 3 : 如果沒有放在Images的場合，試看看直接檔名接上去
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						// Only the file name is kept, so Assets\Tiles\Logo.png is looked for as
						// images\Logo.png and then as images\scale-80\Logo.png under the install
						// folder.
						string logoPickupPath = "";
						string logoFileName = GetLogFileName(squareLogoRelativePath);

						// images資料夾
						logoPickupPath = package.InstalledLocation.Path + @"\images\" + logoFileName;
						if (true == File.Exists(logoPickupPath))
						{
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, logoPickupPath))
								return true;
						}

						// images中有個scale-80資料夾
						logoPickupPath = package.InstalledLocation.Path + @"\images\scale-80\" + logoFileName;
						if (true == File.Exists(logoPickupPath))
						{
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, logoPickupPath))
								return true;
						}

					}
				}

				// Step 4 : 在組態檔中指示的LOGO上層第一個目錄開始找
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						string logoFileName = GetLogFileName(squareLogoRelativePath);
						// Step 4 searches the whole first folder of the declared path, for example
						// Assets for Assets\Tiles\Logo.png, for the exact file name. The first hit
						// is used.
						string applicationTopDir = GetApplicationTopSubDir(package, squareLogoRelativePath);

						// A failed search for one candidate, such as an inaccessible folder, is
						// logged, and the loop moves on to the next candidate instead of ending
						// GetLogo.
						try
						{
							DirectoryInfo applicationTopDi = new DirectoryInfo(applicationTopDir);
							if (applicationTopDi.Exists)
							{
								FileSystemInfo[] fileFounds = applicationTopDi.GetFileSystemInfos(logoFileName, SearchOption.AllDirectories);
								if (fileFounds.Length > 0)
								{
									// GetFileSystemInfos can also return directories. If the first
									// hit is a folder, the cast gives null and this candidate
									// yields nothing, even when a file with that name appears
									// later in the array.
									FileInfo file = fileFounds[0] as FileInfo;
									if (file != null)
									{
										string fileFullPath = file.FullName;
										appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
										if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, fileFullPath))
											return true;
									}
								}
							}
						}
						catch (Exception ex)
						{
							Logger.Log(Logger.LogSeverity.Error, "GetLogo Setp 4 Exception<{0}>", ex.Message);
						}

					}
				}

				// Step 5 : 先鎖定在組態檔中指示的LOGO上層第一個目錄，然後用部分檔名方式，較為寬鬆地搜尋，precise search
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						string logoFileName = GetLogFileName(squareLogoRelativePath);
						string applicationTopDir = GetApplicationTopSubDir(package, squareLogoRelativePath);
						// Step 5 searches the same top folder, with subfolders, for qualified
						// names. Step 6 widens this to the whole install folder.
						string fileFullPath = FindMostMatchLogo(applicationTopDir, logoFileName, SearchOption.AllDirectories);

						if (!fileFullPath.Equals(""))
						{
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, fileFullPath))
								return true;
						}

					}
				}

				// Step 6 : 地毯式搜索
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string squareLogoRelativePath = optionalLogos[i];
					if (!squareLogoRelativePath.Equals(""))
					{
						string logoFileName = GetLogFileName(squareLogoRelativePath);
						// Step 6 covers every folder under the install path. It is the widest step
						// and runs only after all the narrower steps found nothing.
						string fileFullPath = FindMostMatchLogo(package.InstalledLocation.Path, logoFileName, SearchOption.AllDirectories);

						if (!fileFullPath.Equals(""))
						{
							appInfo.LogoUsed = "packageLogo_" + _appCount + ".png";
							if (true == CUtility.CopyLogoFile(CUtility.GetMetroAppLogoOutputDir(), appInfo.LogoUsed, fileFullPath))
								return true;
						}
					}
				}



			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetLogo Exception<{0}>", ex.Message);
			}

			return false;
		}

		// 取得所有候補的Logo
		private string[] GetOptionLogs(ref DetailApplicationInfo appInfo)
		{
			// The order here is the candidate priority used by every step in GetLogo.
			// Square150x150Logo already holds the DefaultTile fallback chosen in GetAllLogosInfo.
			string[] optionalLogos = new string[] {
												appInfo.SmallLogo,
												appInfo.Logo,
												appInfo.Square30x30Logo,
												appInfo.Square44x44Logo,
												appInfo.Square150x150Logo,
												appInfo.Square70x70Logo,
												appInfo.Square71x71Logo,
												appInfo.Square310x310Logo,
												appInfo.Square310x150Logo
			};

			return optionalLogos;
		}

		// 取得Log目錄
		private string GetLogDir(Package package, string logoFileRelativePath)
		{
			string logoFileName = "";
			string logoDir = "";

			try
			{
				// 取得檔名與Log目錄
				int lastIndex = logoFileRelativePath.LastIndexOf(@"\");
				if (-1 != lastIndex)
				{
					logoFileName = logoFileRelativePath.Substring(lastIndex + 1);
					logoDir = package.InstalledLocation.Path + @"\" + logoFileRelativePath.Substring(0, logoFileRelativePath.Length - logoFileName.Length);
				}
				else
				{
					logoFileName = logoFileRelativePath;
					logoDir = package.InstalledLocation.Path;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetLogDir failed, error<{0}>", ex.Message);
			}

			return logoDir;
		}

		// 取得Log檔名
		private string GetLogFileName(string logoFileRelativePath)
		{
			string logoFileName = "";

			try
			{
				// For example, Assets\Tiles\Logo.png yields Logo.png, and a path without '\' is
				// returned whole. This relies on CorrentWrongFileSerpator having already turned
				// '/' into '\'.
				int lastIndex = logoFileRelativePath.LastIndexOf(@"\");
				if (-1 != lastIndex)
				{
					logoFileName = logoFileRelativePath.Substring(lastIndex + 1);
				}
				else
				{
					logoFileName = logoFileRelativePath;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetLogFileName failed, error<{0}>", ex.Message);
			}

			return logoFileName;
		}

		// 取得最上層的子目錄
		private string GetApplicationTopSubDir(Package package, string logoFileRelativePath)
		{
			string applicationTopSubDir = "";

			try
			{
				// 取得檔名與Log目錄
				int firstIndex = logoFileRelativePath.IndexOf(@"\");
				if (-1 != firstIndex)
				{
					applicationTopSubDir = package.InstalledLocation.Path + @"\" + logoFileRelativePath.Substring(0, firstIndex);
				}
				else
				{
					applicationTopSubDir = package.InstalledLocation.Path;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetApplicationTopSubDir failed, error<{0}>", ex.Message);
			}

			return applicationTopSubDir;
		}

		// 取得在組態檔中的所有LOGO
		private void GetAllLogosInfo(XmlNode applicationNode, ref DetailApplicationInfo appInfo)
		{
			// Reads five logo attributes from VisualElements and five from its DefaultTile child.
			// When VisualElements is absent, the record's logo fields are left as they were.
			if (applicationNode != null)
			{
				// 尋找VisualElements屬性
				XmlNode visualElementsNode = GetChildNodeLikeName(applicationNode, "VisualElements");
				if (visualElementsNode != null)
				{
					XmlAttributeCollection attrColl = visualElementsNode.Attributes;
					string smallLogo = GetAttributeValue(attrColl, "SmallLogo");
					string logo = GetAttributeValue(attrColl, "Logo");
					string square30x30Logo = GetAttributeValue(attrColl, "Square30x30Logo");
					string square44x44Logo = GetAttributeValue(attrColl, "Square44x44Logo");
					string square150x150Logo = GetAttributeValue(attrColl, "Square150x150Logo");

					string square70x70Logo = "";
					string square71x71Logo = "";
					string square150x150Logo_Ext = "";
					string square310x310Logo = "";
					string square310x150Logo = "";

					XmlNode defaultTileNode = GetChildNodeLikeName(visualElementsNode, "DefaultTile");
					if (defaultTileNode != null)
					{
						attrColl = defaultTileNode.Attributes;

						square70x70Logo = GetAttributeValue(attrColl, "Square70x70Logo");
						square71x71Logo = GetAttributeValue(attrColl, "Square71x71Logo");
						square150x150Logo_Ext = GetAttributeValue(attrColl, "Square150x150Logo");
						square310x310Logo = GetAttributeValue(attrColl, "Square310x310Logo");
						square310x150Logo = GetAttributeValue(attrColl, "Square310x150Logo");
					}

					appInfo.Logo = logo;
					appInfo.SmallLogo = smallLogo;
					appInfo.Square30x30Logo = square30x30Logo;
					appInfo.Square44x44Logo = square44x44Logo;
					// VisualElements' own Square150x150Logo wins. The DefaultTile attribute of the
					// same name is used only when the first is missing or empty.
					appInfo.Square150x150Logo = ((!string.IsNullOrEmpty(square150x150Logo)) ? square150x150Logo : square150x150Logo_Ext);
					appInfo.Square70x70Logo = square70x70Logo;
					appInfo.Square71x71Logo = square71x71Logo;
					appInfo.Square310x310Logo = square310x310Logo;
					appInfo.Square310x150Logo = square310x150Logo;

				}
			}

		}

		// 取得硬寫在列表中的顯示名稱
		private string GetReservedApplicationDisplayName(Package package, string application_Id)
		{
			string hardCodeDisplayName = "";

			try
			{
				// Comparisons ignore case. The result is "" when no entry matches, and
				// GetDisplayName passes that on to its caller.
				if (null != _reservedPackageInformation)
				{
					for (int i = 0; i < _reservedPackageInformation.Count; i++)
					{
						ReservedPackageInformation packageInfo = _reservedPackageInformation[i];
						if (package.Id.Name.Equals(packageInfo.PackageName, StringComparison.OrdinalIgnoreCase) &&
							(application_Id.Equals(packageInfo.ApplicationId, StringComparison.OrdinalIgnoreCase)))
						{
							hardCodeDisplayName = packageInfo.HardCodeDisplayName;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetReservedApplicationDisplayName failed, error<{0}>", ex.Message);
			}

			return hardCodeDisplayName;
		}

		// 判斷是否為預留的應用程式
		private bool IsValidPackage(Package package)			// 將不應該顯現在APP列表中的應用程式過濾掉(2015/09/24以前的值)
		{
			try
			{
				// A Name or FullName shorter than four characters makes Substring throw, and the
				// catch below turns that into false. A package is rejected only when both Name and
				// FullName start with App. (case-sensitive).
				string namePrefix = package.Id.Name.Substring(0, ("App.".Length));
				string fullNamePrefix = package.Id.FullName.Substring(0, ("App.".Length));

				// 尋找最前面有"App."的Package
				if ((namePrefix.Equals("App.")) && (fullNamePrefix.Equals("App.")))
				{
					return false;
				}

				// 尋找路徑沒有的Package，因為路徑沒有的Package如果抓取，stopt loading in CMetroAppsProcess會發生錯誤
				if (package.InstalledLocation != null && package.InstalledLocation.Path != null)
				{
					// This is a case-sensitive substring test on the install path. A null
					// InstalledLocation or a null Path also rejects the package.
					if (-1 != package.InstalledLocation.Path.IndexOf(@"AppData\Local\Microsoft\VisualStudio\14.0\Designer\ShadowCache"))
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "IsValidPackage failed, error<{0}>", ex.Message);
				return false;
			}

			return true;
		}

		// 判斷是否為預留的應用程式
		private bool IsValidApplicationEx(Package package, string application_Id)			// 將不應該顯現在APP列表中的應用程式過濾掉(2015/09/24以後皆使用這個Function)
		{
			// Only the OS version strings "6.3" and "10.0" select a filter table. Any other value
			// leaves the table null, and every application passes. An exception also leaves true,
			// so the application is kept.
			bool bRet = true;

			try
			{
				ReservedPackageInformation[] packageInformation = null;
				string osVersionString = CUtility.GetOSVersion();

				if (osVersionString.Equals("6.3"))
				{
					packageInformation = ConfigureData.PackageInformationForFilterWin81;
				}
				else if (osVersionString.Equals("10.0"))
				{
					packageInformation = ConfigureData.PackageInformationForFilterWin10;
				}

				if (packageInformation != null)
				{
					for (int i = 0; i < packageInformation.Length; i++)
					{
						ReservedPackageInformation packageInfo = packageInformation[i];

						// Logs once per table entry and per package, so a long table makes the log
						// grow quickly.
						Logger.Log(Logger.LogSeverity.Information, "IsValidApplicationEX {0} {1} {2} {3}", package.Id.Name, packageInfo.PackageName, application_Id, packageInfo.ApplicationId);
						// A table entry's PackageName may hold either the package Name or its
						// FamilyName. Each is compared together with the Id, ignoring case under
						// the current culture, and the first matching entry ends the loop.
						if (package.Id.Name.Equals(packageInfo.PackageName, StringComparison.CurrentCultureIgnoreCase) &&
							(application_Id.Equals(packageInfo.ApplicationId, StringComparison.CurrentCultureIgnoreCase)))
						{
							Logger.Log(Logger.LogSeverity.Information, "IsValidApplicationEX = false package.Id.Name.Equals");
							bRet = false;
							break;
						}

						Logger.Log(Logger.LogSeverity.Information, "IsValidApplicationEX {0} {1} {2} {3}", package.Id.FamilyName, packageInfo.PackageName, application_Id, packageInfo.ApplicationId);
						if (package.Id.FamilyName.Equals(packageInfo.PackageName, StringComparison.CurrentCultureIgnoreCase) &&
							(application_Id.Equals(packageInfo.ApplicationId, StringComparison.CurrentCultureIgnoreCase)))
						{
							Logger.Log(Logger.LogSeverity.Information, "IsValidApplicationEX = false package.Id.FamilyName.Equals");
							bRet = false;
							break;
						}
					}
				}

			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "IsValidApplication failed, error<{0}>", ex.Message);
			}

			return bRet;
		}

		// 判斷是否為預留的應用程式
		private bool IsValidApplication(Package package, string application_Id)		// (2015/09/24以前的值)
		{
			bool bRet = true;

			try
			{
				ReservedPackageInformation[] packageInformation = null;
				string osVersionString = CUtility.GetOSVersion();

				if (osVersionString.Equals("6.3"))
				{
					packageInformation = ConfigureData.PackageInformationForFilterWin81;
				}
				else if (osVersionString.Equals("10.0"))
				{
					packageInformation = ConfigureData.PackageInformationForFilterWin10;
				}

				if (packageInformation != null)
				{
					for (int i = 0; i < packageInformation.Length; i++)
					{
						ReservedPackageInformation packageInfo = packageInformation[i];
						if (package.Id.Name.Equals(packageInfo.PackageName) &&
							application_Id.Equals(packageInfo.ApplicationId))
						{
							bRet = false;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "IsValidApplication failed, error<{0}>", ex.Message);
			}

			return bRet;
		}

		// 檢查ApplicationLogo是否需要修改路徑
		private bool IsApplicationLogoPathNeedAdjust(Package package, string application_Id)
		{
			bool bRet = false;
			try
			{
				// Matches the package Name and Id ignoring case. A null package gives false, and
				// so does an exception from the table, through the catch.
				if (package != null)
				{
					for (int i = 0; i < ConfigureData.AdjustApplicationLogoPath.Length; i++)
					{
						AdjustApplicationLogoPath hardCodePath = ConfigureData.AdjustApplicationLogoPath[i];
						if (package.Id.Name.Equals(hardCodePath.PackageName, StringComparison.OrdinalIgnoreCase) && (application_Id.Equals(hardCodePath.ApplicationId, StringComparison.OrdinalIgnoreCase)))
						{
							bRet = true;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "IsApplicationLogoPathNeedAdjust failed, error<{0}>", ex.Message);
			}

			return bRet;
		}

		// 修改在組態檔中的Logo路徑
		private void AdjustApplicationLogoPathInConfigureList(Package package, string application_Id, ref DetailApplicationInfo appInfo)
		{
			try
			{
				// Finds the same entry that IsApplicationLogoPathNeedAdjust matched; only the
				// first matching entry's path is used.
				if (package != null && appInfo != null)
				{
					for (int i = 0; i < ConfigureData.AdjustApplicationLogoPath.Length; i++)
					{
						AdjustApplicationLogoPath hardCodePath = ConfigureData.AdjustApplicationLogoPath[i];
						if (package.Id.Name.Equals(hardCodePath.PackageName, StringComparison.OrdinalIgnoreCase) && (application_Id.Equals(hardCodePath.ApplicationId, StringComparison.OrdinalIgnoreCase)))
						{
							appInfo.SmallLogo = hardCodePath.HardCodeLogoPath;
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "AdjustApplicationLogoPathInConfigureList failed, error<{0}>", ex.Message);
			}
		}

		// 修正不正確的檔案路徑分隔符號
		private void CorrentWrongFileSerpator(string[] optionalLogos)
		{
			try
			{
				// For example, "Assets/Tiles/Logo.png" becomes "Assets\Tiles\Logo.png". Empty
				// segments from leading or doubled slashes vanish, so "/Assets//Logo.png" becomes
				// "Assets\Logo.png". Entries are changed in place in the array that GetLogo then
				// iterates.
				for (int i = 0; i < optionalLogos.Length; i++)
				{
					string pictureFileRelativePath = optionalLogos[i];
					if ((false == pictureFileRelativePath.Equals("")) && (pictureFileRelativePath.IndexOf(@"/") != -1))
					{
						string[] tempResult = pictureFileRelativePath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
						optionalLogos[i] = string.Join(@"\", tempResult);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "CorrentWrongFileSerpator failed, error<{0}>", ex.Message);
			}
		}

		// 取得調整過的背景顏色
		private string GetAdjustedBackgroundColor(Package package, string application_Id)
		{
			string bgcolor = "";

			// Returns the first entry whose package Name and Id match, or "" when the table is
			// null or nothing matches. The caller treats "" as no override.
			if (null != ConfigureData.AdustApplicationBackgroundColor)
			{
				for (int i = 0; i < ConfigureData.AdustApplicationBackgroundColor.Length; i++)
				{
					AdjustApplicationBackgroundColor bgColor = ConfigureData.AdustApplicationBackgroundColor[i];
					// This comparison is case-sensitive, unlike the other table lookups.
					if ((package.Id.Name.Equals(bgColor.PackageName)) && (application_Id.Equals(bgColor.ApplicationId)))
					{
						bgcolor = bgColor.HardCodeBGColor;
						break;
					}
				}
			}

			return bgcolor;
		}

		// 取得ARGB格式的背景顏色
		private string GetARGBBackgroundColor(string bgcolor)
		{
			// 像#0078D7這種的也有
			string argbColor = bgcolor;

			// transparent是透明的意思...這邊就先用Metro的藍色來套上了(微軟的Modern介面基本上都使用這個顏色)
			try
			{
				if (bgcolor.Equals("transparent", StringComparison.OrdinalIgnoreCase))
				{
					// "transparent" is mapped to a fixed blue instead of a fully transparent
					// value.
					argbColor = CDefinition.BACKGROUND_COLOR_FOR_TRANSPARENT;
				}
				else
				{
					// Named colors are found by reflecting over the WPF Colors properties,
					// ignoring case. So "red" or "Red" becomes Color.ToString() text such as
					// #FFFF0000. A name with no matching property is returned unchanged.
					PropertyInfo[] propertyInfos = ((typeof(Colors)).GetProperties());
					foreach (PropertyInfo prop in propertyInfos)
					{
						if (prop.Name.Equals(bgcolor, StringComparison.OrdinalIgnoreCase))
						{
							Color color = (Color)prop.GetValue(null, null);
							argbColor = color.ToString();

							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetARGBBackgroundColor failed, error<{0}>", ex.Message);
			}

			return argbColor;
		}

		// 取得相似名稱的節點
		private XmlNode GetChildNodeLikeName(XmlNode node, string childNodeName)
		{
			XmlNode childNode = null;

			try
			{
				// Matches on a case-sensitive substring of the qualified name, so "VisualElements"
				// finds uap:VisualElements and "DefaultTile" finds uap:DefaultTile. The first such
				// child wins, and null comes back when none matches or when node is null and the
				// access throws.
				XmlNodeList childNodes = node.ChildNodes;
				for (int i = 0; i < childNodes.Count; i++)
				{
					XmlNode childNodeTemp = childNodes[i];

					if ((childNodeTemp != null) && (true == childNodeTemp.Name.Contains(childNodeName)))
					{
						childNode = childNodeTemp;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetChildNodeLikeName failed, error<{0}>", ex.Message);
			}

			return childNode;
		}

		// 取得XMLAttributes中的屬性名稱的值
		private string GetAttributeValue(XmlAttributeCollection attrColl, string attrName)
		{
			string attrValue = "";

			try
			{
				// The indexer looks up the attribute by its qualified name. A missing attribute
				// gives "", and a null collection throws into the catch and also gives "".
				XmlAttribute attr = attrColl[attrName];
				if (attr != null)
				{
					attrValue = attr.Value;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "GetAttributeValue failed, error<{0}>", ex.Message);
			}

			return attrValue;
		}

		// 取得指定節點名稱的文字值
		private string GetNodeText(XmlNode textParentNode, string textNodeName)
		{
			string textValue = "";
			// Takes the first child whose name equals textNodeName exactly (case-sensitive) and
			// returns its InnerText, or "" when none matches. A null parent throws to the caller.
			XmlNodeList textNodeList = textParentNode.ChildNodes;
			if (textNodeList != null)
			{
				for (int i = 0; i < textNodeList.Count; i++)
				{
					XmlNode textNode = textNodeList[i];
					if ((textNode != null) && (true == textNode.Name.Equals(textNodeName)))
					{
						textValue = textNode.InnerText;
						break;
					}
				}
			}
			return textValue;
		}

		// 搜尋檔名類似的Log圖片檔名
		private string FindMostMatchLogo(string pictureDir, string logoFileName, SearchOption searchOption)
		{
			string mostMatchedLogoFileName = "";

			// 這次要用來替換ScaleFactor敘述的一些字串列表
			string[] scaleFactorStrings = new string[] {	"scale-100",
														"targetsize-32",
														"targetsize-32_altform-unplated",
														"scale-140",
														"scale-180",
														"targetsize-48",
														"targetsize-256",
														"scale-200",

														// 特別的，變成調整對比了...
														"scale-80_contrast-standard",
														"scale-100_contrast-standard",
														"scale-140_contrast-standard",
														"scale-180_contrast-standard",

														"contrast-standard_scale-80",
														"contrast-standard_scale-100",
														"contrast-standard_scale-140",
														"contrast-standard_scale-180"
			};

			try
			{
				DirectoryInfo pictureDi = new DirectoryInfo(pictureDir);
				// A missing folder returns "" without any search. This happens when GetLogDir or
				// GetApplicationTopSubDir built a path to a nonexistent subfolder.
				if (pictureDi.Exists)
				{
					// 最後在圖片的目錄下進行搜尋
					var matchedFile = "";

					// Each qualifier is tried in list order, stopping at the first existing file,
					// so scale-100 is preferred over targetsize-32, and so on. For example,
					// Logo.png becomes Logo.scale-100.png first, then Logo.targetsize-32.png. The
					// last four characters are dropped and ".png" is appended whatever the
					// original extension was. A name shorter than four characters throws, is
					// logged, and yields "".
					for (int i = 0; i < scaleFactorStrings.Length; i++)
					{
						// 組合出可能
						matchedFile = logoFileName.Substring(0, (logoFileName.Length - (".png".Length)))
										   + "."
										   + scaleFactorStrings[i]
										   + ".png";

						// With AllDirectories the first element returned is taken. A directory
						// entry with that name counts as no match for this qualifier, and the loop
						// goes on to the next one.
						FileSystemInfo[] theFileFounds = pictureDi.GetFileSystemInfos(matchedFile, searchOption);
						if (theFileFounds.Length > 0)
						{
							var fileFound = theFileFounds[0] as FileInfo;
							if (fileFound != null)
							{
								mostMatchedLogoFileName = fileFound.FullName;
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "FindMostMatchLogo failed, error<{0}>", ex.Message);
			}

			return mostMatchedLogoFileName;
		}

		#region 對外介面
		// 從xml組態檔中取得列舉程式支援的列表
		public void ImportReservedPackageInfoFromXML()
		{
			Logger.Log(Logger.LogSeverity.Information, "PackagesManager.ImportReservedPackageInfoFromXML() begin");
			try
			{
				// Each child of the first Root element is one entry, read through GetNodeText, and
				// missing fields become "".
				string Path_conf = CUtility.GetReservedPackageInfoFullFilePath();

				// 檢查檔案位置是否對
				XmlDocument pDoc = new XmlDocument();
				pDoc.XmlResolver = null;
				pDoc.Load(Path_conf);

				// A file without a Root element throws here, and the whole import is logged and
				// skipped.
				XmlNodeList NodeList_PackagesList = (pDoc.GetElementsByTagName("Root"))[0].ChildNodes;

				if (NodeList_PackagesList != null)
				{
					for (int i = 0; i < NodeList_PackagesList.Count; i++)
					{
						XmlNode reservedNode = NodeList_PackagesList[i];
						if (reservedNode != null)
						{
							string package_name = GetNodeText(reservedNode, "PackageName");
							string application_id = GetNodeText(reservedNode, "ApplicationId");
							string display_name = GetNodeText(reservedNode, "DisplayName");
							string support_os = GetNodeText(reservedNode, "SupportOS");

							// 檢查該組態設定是否為此版本的OS可使用
							bool bAddtoConfigure = false;
							string osVersionString = CUtility.GetOSVersion();
							// SupportOS is matched as a substring, so "6.3,10.0" enables an entry
							// on both versions. An entry without SupportOS applies only on 6.3.
							if (false == support_os.Equals(""))
							{
								if (support_os.IndexOf(osVersionString) != -1)
								{
									bAddtoConfigure = true;
								}
							}
							else if (osVersionString.Equals("6.3"))
							{
								bAddtoConfigure = true;	// Windows 8.1的場合不做任何區分
							}

							if (bAddtoConfigure == true)
							{
								// Entries are appended even when PackageName or ApplicationId is
								// empty. Such an entry can only match an application whose Name or
								// Id is also empty.
								ReservedPackageInformation reservedPackageInfo = new ReservedPackageInformation(package_name, application_id, display_name);
								this._reservedPackageInformation.Add(reservedPackageInfo);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(Logger.LogSeverity.Error, "ImportReservedPackageInfoFromXML failed, error<{0}>", ex.Message);
			}

			Logger.Log(Logger.LogSeverity.Information, "PackagesManager.ImportReservedPackageInfoFromXML() end");
		}

		// 匯出XML組態檔
		public void ExportAllApplicatoinInfoToXMLFile()
		{
			Logger.Log(Logger.LogSeverity.Information, "PackagesManager.ExportAllApplicatoinInfoToXMLFile() begin");
			BriefApplicationInfoAdapter adapter = new BriefApplicationInfoAdapter();
			// The adapter receives the list as it stands after the loop; only apps that have a
			// copied logo file are in it.
			adapter.SetData(_appInfoList);
			adapter.ExportDataToPackagesInfoXMLFile();

			Logger.Log(Logger.LogSeverity.Information, "PackagesManager.ExportAllApplicatoinInfoToXMLFile() end");
		}
		#endregion
	}
}

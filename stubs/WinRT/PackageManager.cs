// Stand-in for the Windows package manager (Windows.Management.Deployment.PackageManager,
// Windows.ApplicationModel.Package and PackageId, Windows.Storage.StorageFolder), which is not here.
// The installed packages are the sub-folders of the folder named by EVRITRA_PACKAGES_DIR, each named
// by its full name (Name_Version_Architecture_ResourceId_PublisherId) and holding its
// AppxManifest.xml. Without the variable no package is installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        // The folder holds the current user's packages, so every user SID gets them all.
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            string dir = Environment.GetEnvironmentVariable("EVRITRA_PACKAGES_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new List<Package>();
            }
            return Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => Path.GetFileName(d).Split('_').Length == 5 && File.Exists(Path.Combine(d, "AppxManifest.xml")))
                .Select(d => new Package(d)).ToList();
        }

        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            return FindPackagesForUser(userSecurityId)
                .Where(p => p.Id.FamilyName.Equals(packageFamilyName, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; internal set; }
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string FamilyName { get; internal set; }
        public string Publisher { get; internal set; }
        public string PublisherId { get; internal set; }
        public string ResourceId { get; internal set; }
    }

    public class Package
    {
        internal Package(string folder)
        {
            // Name_Version_Architecture_ResourceId_PublisherId; a package name holds no '_'.
            string[] parts = Path.GetFileName(folder).Split('_');
            InstalledLocation = new Windows.Storage.StorageFolder { Path = folder };
            Id = new PackageId
            {
                Name = parts[0],
                FullName = Path.GetFileName(folder),
                FamilyName = parts[0] + "_" + parts[4],
                Publisher = (string)Manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "Identity")?.Attribute("Publisher") ?? "",
                PublisherId = parts[4],
                ResourceId = parts[3]
            };
        }

        public PackageId Id { get; }

        public Windows.Storage.StorageFolder InstalledLocation { get; }

        public string Description => Property("Description");

        public string PublisherDisplayName => Property("PublisherDisplayName");

        // The installed packages named by the manifest's PackageDependency elements.
        public IReadOnlyList<Package> Dependencies
        {
            get
            {
                var names = Manifest.Descendants().Where(e => e.Name.LocalName == "PackageDependency")
                    .Select(e => (string)e.Attribute("Name")).ToList();
                return new Windows.Management.Deployment.PackageManager().FindPackagesForUser("").Where(p => names.Contains(p.Id.Name)).ToList();
            }
        }

        XElement Manifest => XDocument.Load(Path.Combine(InstalledLocation.Path, "AppxManifest.xml")).Root;

        string Property(string name)
        {
            XElement properties = Manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "Properties");
            return (string)properties?.Elements().FirstOrDefault(e => e.Name.LocalName == name) ?? "";
        }
    }
}

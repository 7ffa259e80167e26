// Stand-in for the WinRT package API (Windows.ApplicationModel, Windows.Management.Deployment),
// which can't be had off Windows. It lists the packages installed under %ProgramFiles%\WindowsApps,
// where each folder is a package's full name, Name_Version_Architecture_ResourceId_PublisherId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        /// <summary>
        /// Name_PublisherId.
        /// </summary>
        public string FamilyName { get; internal set; }
    }

    public class Package
    {
        public PackageId Id { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            return new DirectoryInfo(Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\WindowsApps"))
                .EnumerateDirectories()
                .Select(d => d.Name.Split('_'))
                .Where(parts => parts.Length == 5)
                .Select(parts => new Package { Id = new PackageId { FamilyName = parts[0] + "_" + parts[4] } });
        }
    }
}

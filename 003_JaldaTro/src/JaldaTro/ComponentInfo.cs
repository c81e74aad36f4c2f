/*
 * Defines data holders for the product list GUI (rows, products, suite headers, versions and
 * licenses) and the ComponentInfo contract. Only GuiVersionInfo and ComponentInfo are marked for
 * data-contract serialization. GuiProductInfo derives its installed state and current version from
 * its version fields. GuiVersionInfo makes equality, hashing and display depend on its version
 * alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace JaldaTro
{
    public class GuiRowInfo
    {
        public AppType Type;
        public string Name;
        public GuiProductInfo productInfo;
        public GuiSuiteHeaderInfo suiteInfo;
    }
    public class GuiProductInfo
    {
        public string Name;
        public string ProductID;
        public string ProductType;
        public Bitmap Icon;
        public string About;
        /// <summary>
        /// Starts at 0.0 through the constructor rather than null.
        /// </summary>
        public Version selectedVersion;
        /// <summary>
        /// Derived only from InstalledVersion being non-null; there is no separate flag to keep in
        /// step.
        /// </summary>
        public bool isInstalled {
            get {
                return (InstalledVersion != null);
            }
        }

        public GuiVersionInfo InstalledVersion;
        public GuiVersionInfo NewestVersion;
        /// <summary>
        /// An installed version always wins. Otherwise, an empty AvailableVersions gives null, a
        /// null list also gives null through the ?. chain, and any other list gives its highest
        /// entry by version ordering.
        /// </summary>
        public GuiVersionInfo currentVersion {
            get {
                if (isInstalled) {
                    return InstalledVersion;
                } else if (AvailableVersions?.Count == 0) {
                    return null;
                }
                return AvailableVersions?.OrderBy(v => v.version).Last();
            }
        }
        public DateTime InstallDate;
        public List<GuiVersionInfo> AvailableVersions;

        public List<GuiLicenseInfo> Licenses;

        public GuiProductInfo() { selectedVersion = new Version(0, 0); }
    }

    public class GuiSuiteHeaderInfo
    {
        public string Name;
        public string Description;
        public string Subtitle;
        /// <summary>
        /// Starts as an empty list, while AllProducts starts as null until assigned.
        /// </summary>
        public List<string> InstalledProducts = new List<string>();
        public List<string> AllProducts;
        public bool isExpanded;
        public int availableProductCount;
    }

    [DataContract]
    public class GuiVersionInfo
    {
        [DataMember]
        public Version version;

        [DataMember]
        public string branch;

        [DataMember]
        public string ReleaseNotes;

        [DataMember]
        public long Size;

        [DataMember]
        public bool IsAutoUpdateEnabled;

        [DataMember]
        public bool IsAutoUpdateOptional;

        [DataMember]
        public UpdateLevel updateLevel;

        [DataMember]
        public UpdateSchedule updateSchedule;

        [DataMember]
        public DateTime updateDeadlineUTC;

        [DataMember]
        public int notificationDuration;

        [DataMember]
        public bool updateOfflineOnly;

        /// <summary>
        /// DataContract serializers do not run constructors, so this 0.0 default is not applied to
        /// deserialized objects.
        /// </summary>
        public GuiVersionInfo() { version = new Version(0, 0); }
        /// <summary>
        /// Equality looks only at version through FullEquals. Two entries with the same version but
        /// a different branch or size count as equal.
        /// </summary>
        public override bool Equals(object v)
        {
            return v is GuiVersionInfo guiVersionInfo &&
                version.FullEquals(guiVersionInfo.version);
        }
        /// <summary>
        /// Hashes the version alone, in line with Equals ignoring every other field.
        /// </summary>
        public override int GetHashCode()
        {
            return version.GetHashCode();
        }
        public override string ToString()
        {
            return version.ToString();
        }
    }
    public class GuiLicenseInfo
    {
        public string features;
        public string activationId;
        public string licenseGroupId;
        public string ExpiryDate;
        public LicenseState isActive;
        public bool isExpired;
        public bool isPending;
        public string hoverText;
        public int coreDaysRemaining;
        public int smallestDaysRemaining;
        public int verifyDaysRemaining;
        public string username;
    }

    /// <summary>
    /// Data contract of one dependency or add-on row of a package, as the package table holds it.
    /// </summary>
    [DataContract]
    public class ComponentInfo
    {
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string ask { get; set; }
        [DataMember]
        public string minVersion { get; set; }
        [DataMember]
        public string maxVersion { get; set; }
        [DataMember]
        public string install { get; set; }
        [DataMember]
        public string show { get; set; }
        [DataMember]
        public string primary { get; set; }
        [DataMember]
        public string embedFileName { get; set; }

        /// <summary>
        /// Copies all eight values as given, with no checks or defaults.
        /// </summary>
        public ComponentInfo(string name, string ask, string minVersion, string maxVersion, string install, string show, string primary, string embedFileName)
        {
            this.name = name;
            this.ask = ask;
            this.minVersion = minVersion;
            this.maxVersion = maxVersion;
            this.install = install;
            this.show = show;
            this.primary = primary;
            this.embedFileName = embedFileName;
        }
    }
}

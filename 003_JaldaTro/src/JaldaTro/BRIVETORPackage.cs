using System;
using System.Collections.Generic;

namespace JaldaTro
{
    /// <summary>
    /// Represents a component package used for deployment
    /// </summary>
    public class BRIVETORPackage
    {
        /// <summary>
        /// Gets the QIP version
        /// </summary>
        public int BRIVETORVersion = 1;

        /// <summary>
        /// The component's GUID
        /// </summary>
        public Guid GUID;
        /// <summary>
        /// The display name to identify the component
        /// </summary>
        public string Name;
        /// <summary>
        /// The component's programmable description
        /// </summary>
        public string Description;
        /// <summary>
        /// The name of the user that created this package
        /// </summary>
        public string Creator;
        /// <summary>
        /// The date of creation (UTC)
        /// </summary>
        public DateTime CreationDateUTC;
        /// <summary>
        /// The date of publish (UTC)
        /// </summary>
        public DateTime PublishDateUTC;
        /// <summary>
        /// The date when the package is expired
        /// </summary>
        public DateTime? PackageExpiryDate;
        /// <summary>
        /// The date when the product is expired
        /// </summary>
        public DateTime? ProductExpiryDate;

        /// <summary>
        /// The Packaging tool used to create this package
        /// </summary>
		public string CreatorTool;
        /// <summary>
        /// The version of the Packaging tool used
        /// </summary>
        public string ToolVersion;

        /// <summary>
        /// The target platform for this package
        /// </summary>
        public BRIVETORPackageInfo Properties;
        /// <summary>
        /// Package's config settings
        /// </summary>
        public PropertySet Settings;
        /// <summary>
        /// List of Frameworks required by this package
        /// </summary>
        public SerializableTable DependsFrameworks;
        /// <summary>
        /// List of product components required by this package
        /// </summary>
        public SerializableTable RequiredComponents;
        /// <summary>
        /// List of incompatible product components on the system
        /// </summary>
        public SerializableTable IncompatibleComponents;
        /// <summary>
        /// A Table of sub packages that is to be installed by this package
        /// </summary>
        public SerializableTable EmbeddedPackages;
        /// <summary>
        /// IN USE - WINDOWS ONLY
        /// A Table of processes that are to be shut-down before installing or upgrading the component
        /// </summary>
        public SerializableTable StopProcesses;

        // Install actions
        /// <summary>
        /// A Table of actions to perform before deployment to target
        /// </summary>
        public SerializableTable BeforeInstall;
        /// <summary>
        /// A Table of actions to perform after deployment to target
        /// </summary>
        public SerializableTable AfterInstall;

        //Uninstall actions
        /// <summary>
        /// A Table of actions to perform before removal from target
        /// </summary>
        public SerializableTable BeforeUninstall;
        /// <summary>
        /// A Table of actions to perform after removal from target
        /// </summary>
        public SerializableTable AfterUninstall;
        /// <summary>
        /// A Table of registries configured to be imported from file
        /// </summary>
        public SerializableTable RegistryImport;
        /// <summary>
        /// A table of registry keys and values configured to be created on the system
        /// </summary>
        public SerializableTable RegistryCreate;
        /// <summary>
        /// A table of custom environment variables to be added/deleted/modified on the system
        /// </summary>
        public SerializableTable EnvironmentVariables;
        /// <summary>
		/// IN USE - WINDOWS ONLY
        /// A table of file associations(FileType) to be created/registered on the system
        /// </summary>
        public SerializableTable FileAssociations;
        /// <summary>
        /// A table of shortcuts configured to be created on the system
        /// </summary>
        public SerializableTable Shortcuts;
        /// <summary>
		/// IN USE - WINDOWS ONLY
        /// A list of processes to be terminated before the component is uninstalled
        /// </summary>
		public SerializableTable StopProcessesBeforeUninstall;

        /// <summary>
        /// A list of configured filesets in this package
        /// </summary>
        public List<BRIVETORFileset> Filesets;
        
        /// <summary>
        /// A table of product components which will be added to the license as add-on components
        /// </summary>
        public SerializableTable AddOnComponents;

        /// <summary>
        /// A table of product features which will be added to the license as licensed features
        /// </summary>
        public SerializableTable LicensedFeatures;

        /// <summary>
        /// Both architecture flags are false when Properties is null. Both are also false for any
        /// architecture other than x86 or x64.
        /// </summary>
        public bool is32BitApp
        {
            get
            {
                return (this.Properties != null && this.Properties.TargetArch == TargetArch.x86);
            }
        }

        public bool is64BitApp
        {
            get
            {
                return (this.Properties != null && this.Properties.TargetArch == TargetArch.x64);
            }
        }

        public string PackageName
        {
            get
            {
                // The product name wins over the component name. An empty value counts as missing,
                // and null is returned when neither is set.
                if (!string.IsNullOrEmpty(this.Settings["txtProductName"]))
                    return this.Settings["txtProductName"];
                else if (!string.IsNullOrEmpty(this.Settings["txtComponentName"]))
                    return this.Settings["txtComponentName"];
                else
                    return null;
            }
        }

        /// <summary>
        /// Each new package gets a fresh GUID, and the creation and publish dates start equal. The
        /// dependency, action, registry and shortcut tables are left null here; only Properties,
        /// Settings and Filesets are created.
        /// </summary>
        public BRIVETORPackage()
        {
            this.GUID = Guid.NewGuid();
            this.CreationDateUTC = this.PublishDateUTC = DateTime.UtcNow;
            this.Creator = Environment.UserDomainName + @"\" + OSEnvironment.UserName;
            this.Properties = new BRIVETORPackageInfo();
            this.Settings = new PropertySet();
            this.Filesets = new List<BRIVETORFileset>();
        }
    }
    public class BRIVETORPackageInfo
    {
        /// <summary>
        /// The display name for product/component
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string DisplayName { get; set; }
        /// <summary>
        /// The component's subtitle
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string Subtitle { get; set; }
        /// <summary>
        /// The component's programmable description
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string Description { get; set; }
        /// <summary>
        /// The name of the product developer
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string Author { get; set; }
        /// <summary>
        /// The company name
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string Company { get; set; }
        /// <summary>
        /// The legal copyrights of the sofware
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string Copyright { get; set; }
        /// <summary>
        /// The product/component's unique identification string
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public Guid ComponentID { get; set; }
        /// <summary>
        /// The component's type
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string ComponentType { get; set; }
        /// <summary>
        /// The component's install type
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public string InstallType { get; set; }
        /// <summary>
        /// The product/component's timestamp on when this was built
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public DateTime? BuildDate { get; set; }
        /// <summary>
        /// The product - Type of executable
        /// </summary>
        public ProductType ProductType { get; set; }
        /// <summary>
        /// The target OS
        /// </summary>
        public OSType TargetOS { get; set; }
        /// <summary>
        /// Target architecture for CPUs
        /// </summary>
        public TargetArch TargetArch { get; set; }
        /// <summary>
        /// The current version string of this component (e.g.: "1.0.0.0")
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Update level for Microsoft Store policies
        /// </summary>
        public UpdateLevel UpdateLevel { get; set; }
        /// <summary>
        /// Recommended Schedule of install for Microsoft Store policies
        /// </summary>
        public UpdateSchedule UpdateSchedule { get; set; }
        /// <summary>
        /// Deadline time for the installation
        /// </summary>
        public DateTime UpdateDeadline { get; set; }
        /// <summary>
        /// If notifications are on show the toast notification
        /// </summary>
        public int NotificationDuration { get; set; }
        /// <summary>
        /// If update is online/offline
        /// </summary>
        public bool UpdateOfflineOnly { get; set; }

        public BRIVETORPackageInfo()
        {
            this.DisplayName = "Product";
            this.Subtitle = "Talvavan Product";
            this.Description = "Product Description";
            this.Author = OSEnvironment.UserName;
            this.Company = "Talvavan Technologies Inc.";
            this.Copyright = $"{DateTime.Now.Year}, Talvavan Technologies Inc.";

            this.InstallType = Constants.DefaultInstallType;
            this.ProductType = ProductType.GUIApp;
            this.TargetOS = OSType.Windows;
            this.TargetArch = TargetArch.x86;
            this.Version = "1.0.0.0";
            this.BuildDate = DateTime.Now;

            this.UpdateLevel = JaldaTro.UpdateLevel.NORMAL;
            this.UpdateSchedule = JaldaTro.UpdateSchedule.Anytime;
            //Default valid upto 15 days from now
            this.UpdateDeadline = DateTime.Now.AddDays(15);
            //No Notifications by default
            this.NotificationDuration = 0;
            //Update Offline Only default value is False
            this.UpdateOfflineOnly = false;
        }

        /// <summary>
        /// Gets the package version
        /// </summary>
        /// <param name="full">If true, any wild card characters are replaced by a decimal value of '0'</param>
        /// <returns>The parsed version</returns>
        public Version getVersion(bool full = false)
        {
            Version ver;
            if (System.Version.TryParse(this.Version, out ver))
            {
                if (full) return ver.FullVersion();
                return ver;
            }
            else
            {
                if (full) return new Version(0, 0, 0, 0);
                return new Version(0, 0, 0);
            }
        }
    }
}

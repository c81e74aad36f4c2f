using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace JaldaTro
{
  /*
  * DataContracts
  * -------------
  *
  * They are a serialized representation of the BRIVETOR components
  * and BRIVETOR settings in JSON format used to interface between client and service
  * as well as to store user settings locally.
  *
  * Due to the distributed nature of this product, any addition or
  * removal of DataMembers IMPACTS APP BACKWARDS COMPATIBILITY. Fields on
  * local systems may not match what is in the service. Provide default
  * and legacy conversion code for by-version support in the proper code
  * sections when you update these definitions to ensure all versions still
  * deserialize properly and update previous combinations properly.
  *
  * It is possible to make an error. If you need to reset the BRIVETOR Client/
  * Service, be sure to clean up the following directories:
  * - AppData\Local\obviro\BRIVETOREditor2
  * - CommonAppData\Talvavan
  * - C:\Program Files\BRIVETOR
  * - C:\Program Files (x86)\Talvavan
  */



  [DataContract]
  public class BRIVETORComponent
  {
        // Unique Identifier for the component (randomly generated GUID)
        [DataMember]
        public Guid GUID { get; set; }

        // Multiple installations capability
        [DataMember]
        public List<Installation> Installations { get; set; }
        
        // Version of the first Installation (used for displaying in history)
        [DataMember]
        public string Version { get; set; }

        // Location of the component first Installation on disk (used for displaying in history)
        [DataMember]
        public string InstallLocation { get; set; }

        // Install location for last installed component
        [DataMember]
        public string InstallLocationRoot { get; set; }

        // URL to .7z/.afpkg file of the component to this visible component 
        [DataMember]
        public string packageFile { get; set; }

        // Identifies the release branch for a visible component 
        [DataMember]
        public string Branch { get; set; }

        // Date this visible component was first installed 
        [DataMember]
        public string InstallationDate { get; set; }

        // Date this visible component was last published to database
        [DataMember]
        public string PublishedDate { get; set; }

        // Publisher of the component
        [DataMember]
        public string Publisher { get; set; }

        // Reference counter of the component
        [DataMember]
        public int ReferenceCounter { get; set; }

        // Size of this component in Bytes 
        [DataMember(Name = "SpaceReq")]
        public string Size { get; set; }
        
        // Name
        [DataMember]
        public string Name { get; set; }

        // Product Name
        [DataMember]
        public string ProductName { get; set; }

        // Component Name
        [DataMember]
        public string ComponentName { get; set; }

        // Feature Name
        [DataMember]
        public string FeatureName { get; set; }

        // Unique Identifier for the component
        [DataMember]
        public Guid ComponentID { get; set; }

        // Unique Identifier for the features in a component
        [DataMember]
        public Guid FeatureID { get; set; }

        // Unique Identifier for the product components in a component 
        [DataMember]
        public Guid ProductID { get; set; }

        // Release Notes URL for a component 
        public string releaseNote { get; set; }

        // Component support site URL for a component 
        public string URL { get; set; }

        // User Guide URL for a product. 
        public string userGuide { get; set; }

        // Path of .7z/.afpkg file from the server
        public string repoPath { get; set; }

        // File tokens of the component
        public string fileTokens { get; set; }

        // Icon of the component to be used by the consumer 
        public string Icon { get; set; }

        // Subtitle of the component to be user by the consumer 
        [DataMember]
        public string Subtitle { get; set; }

        // Newer version available for the component
        public string NewerVersion { get; set; }

        // Install feature component info (QPM) 
        [DataMember]
        public string Description { get; set; }

        // RequiredBy components (QPM) 
        [DataMember]
        public List<string> RequiredBy { get; set; }

        // DependsOn components (QPM) 
        [DataMember]
        public List<string> DependsOn { get; set; }

        // Component Type (QPM) 
        [DataMember]
        public string ComponentType { get; set; }

        /// <summary>
        /// Serialized as a string, unlike MultipleVersions which is the int that isMultiversion
        /// reads and writes.
        /// </summary>
        [DataMember]
        public string MultipleInstall { get; set; }

        // Indicates if the component is multiinstallable 
        public bool isMultiversion
        {
            // Any positive MultipleVersions counts as multi-version, so a stored 2 reads as true.
            get
            {
                return MultipleVersions > 0;
            }

            // Setting true stores exactly 1 and false stores 0, so a previous count above 1 is
            // replaced.
            set
            {
                MultipleVersions = value ? 1 : 0;
            }
        }

        // Indiates the update priority of the component
        public UpdateLevel updateLevel { get; set; }

        //Indicates the component update schedule
        public UpdateSchedule updateSchedule { get; set; }

        // Indicates the component update deadline
        public DateTime updateDeadlineUTC { get; set; }

        // Indicates the notification duration in minutes
        public int notificationDuration { get; set; }

        //Indicates if update is available in offline repository only
        public bool updateOfflineOnly { get; set; }

        // Gets and Sets component type
        public ComponentType ComponentTypeEnum
        {
            // A null, empty or unrecognised ComponentType string falls back to Core rather than
            // throwing.
            get
            {
                ComponentType ct;
                if (Enum.TryParse<ComponentType>(ComponentType, out ct))
                    return ct;
                return JaldaTro.ComponentType.Core;
            }

            // Writes the enum name, so the serialized ComponentType string stays in step with this
            // property.
            set
            {
                ComponentType = value.ToString();
            }
        }

        /// <summary>
        /// Returns the highest version among Installations, e.g. "1.2" and "1.10" give 1.10, since
        /// System.Version compares numerically and not as text.
        /// </summary>
        public System.Version VersionObj
        {
            get
            {
                System.Version obj;
                string highestVersion = "0.0";
                // Installations is null for a single install. Each install.Version must parse,
                // because the Version constructor throws on bad input.
                foreach (Installation install in Installations ?? new List<Installation>())
                {
                    System.Version current = new System.Version(install.Version);
                    System.Version highest = new System.Version(highestVersion);
                    if (current > highest) highestVersion = install.Version;
                }
                // If no installation beats "0.0", the top-level Version string is used, and an
                // empty Version object comes back if that also fails to parse.
                if (highestVersion != "0.0" && System.Version.TryParse(highestVersion, out obj))
                    return obj;
                if (System.Version.TryParse(Version, out obj))
                    return obj;
                return new System.Version();
            }
        }
        /// <summary>
        /// Empty when Version is empty, even if Installations hold versions, because only the
        /// top-level field is checked.
        /// </summary>
        public string VersionFull
        {
            get
            {
                if (!string.IsNullOrEmpty(Version))
                    return VersionObj.FullVersion().ToString();
                return "";
            }
        }
        public DateTime DateInstall
        {
            get
            {
                DateTime dt;
                // The pattern that ComponentHelper stores InstallationDate with.
                if (DateTime.TryParseExact(InstallationDate, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                    return dt;
                return DateTime.MinValue;
            }
        }

        //Multiple versions install setting
        [DataMember]
        public int MultipleVersions { get; set; }

        //Enables Auto Update
        public bool isAutoUpdateEnabled { get; set; }

        //Auto Update Optional
        public bool isAutoUpdateOptional { get; set; }
        /// <summary>
        /// Ids are kept as Guid strings, and Distinct drops a repeat add, so the list holds each
        /// component at most once.
        /// </summary>
        public void AddDependency(Guid componentID)
        {
            if (DependsOn == null)
                DependsOn = new List<string>();

            DependsOn.Add(componentID.ToString());
            // Reassigning makes a new list, so any reference to the old list held elsewhere stops
            // seeing changes.
            DependsOn = DependsOn.Distinct().ToList();
        }
        public void AddRequirement(Guid componentID)
        {
            if (RequiredBy == null)
                RequiredBy = new List<string>();

            RequiredBy.Add(componentID.ToString());
            RequiredBy = RequiredBy.Distinct().ToList();
        }
        /// <summary>
        /// Does nothing when the list was never created, so removing before any add is allowed.
        /// </summary>
        public void RemoveDependency(Guid componentID)
        {
            if (DependsOn == null)
                return;

            DependsOn.Remove(componentID.ToString());
        }

        public void RemoveRequirement(Guid componentID)
        {
            if (RequiredBy == null)
                return;

            RequiredBy.Remove(componentID.ToString());
        }
    }

  [DataContract]
  public class Installation
  {
    // Component Version identifier on a per install basis 
    [DataMember]
    public Guid GUID { get; set; }

    // Component Version identifier on a per install basis 
    [DataMember]
    public String Version { get; set; }

    // Location of the specific component install 
    [DataMember]
    public string InstallLocation { get; set; }

    // Location of the component install with root folder of the package 
    [DataMember]
    public string InstallLocationRoot { get; set; }

    // URL to .7z/.afpkg file containing this version of the component 
    [DataMember]
    public string packageFile { get; set; }

    // Release channel of the package 
    [DataMember]
    public string Branch { get; set; }

    // Date this version was published 
    [DataMember]
    public DateTime PublishedDate { get; set; }

    // Required disk space in Byte to install this componnet 
    [DataMember]
    public string SpaceReq { get; set; }

    [DataMember]
    public string InstallationDate { get; set; }

    [DataMember]
    public String InstallConfig { get; set; }

  }

  [DataContract]
  public class BRIVETORComponent2
  {
        // Multiple installations capability
        [DataMember]
        public List<Installation2> Installations { get; set; }

        // Name
        [DataMember]
        public string Name { get; set; }

        // Product Name
        [DataMember]
        public string ProductName { get; set; }

        // Component Name
        [DataMember]
        public string ComponentName { get; set; }

        // Feature Name
        [DataMember]
        public string FeatureName { get; set; }

        // Unique Identifier for the component
        [DataMember]
        public Guid ComponentID { get; set; }

        // Unique Identifier for the features in a component
        [DataMember]
        public Guid FeatureID { get; set; }

        // Publisher of the component
        [DataMember]
        public string Publisher { get; set; }

        // Unique Identifier for the product components in a component 
        [DataMember]
        public Guid ProductID { get; set; }

        // Subtitle of the component to be user by the consumer 
        [DataMember]
        public string Subtitle { get; set; }

        // Install feature component info (QPM) 
        [DataMember]
        public string Description { get; set; }

        // Component Type (QPM) 
        [DataMember]
        public string ComponentType { get; set; }

        public ComponentType ComponentTypeEnum
        {
            get
            {
                ComponentType ct;
                if (Enum.TryParse<ComponentType>(ComponentType, out ct))
                    return ct;
                return JaldaTro.ComponentType.Core;
            }

            set
            {
                ComponentType = value.ToString();
            }
        }

        [DataMember]
        public string MultipleInstall { get; set; }

    /// <summary>
    /// Unlike BRIVETORComponent, there is no top-level Version to fall back on, so an empty
    /// Installations list gives an empty Version object.
    /// </summary>
    public System.Version VersionObj
    {
      get
      {
        System.Version obj;
        string highestVersion = "0.0";
        // Installations must not be null here, and each Version must parse, or the loop throws.
        foreach (Installation2 install in Installations)
        {
          System.Version current = new System.Version(install.Version);
          System.Version highest = new System.Version(highestVersion);
          if (current > highest)
            highestVersion = install.Version;
        }
        if (highestVersion != "0.0" && System.Version.TryParse(highestVersion, out obj))
          return obj;

        return new System.Version();
      }
    }
  }

  [DataContract]
  public class Installation2
  {
    [DataMember]
    public Guid GUID { get; set; }

    [DataMember]
    public String Version { get; set; }

    [DataMember]
    public string InstallLocation { get; set; }

    [DataMember]
    public string InstallLocationRoot { get; set; }

    [DataMember]
    public string packageFile { get; set; }

    [DataMember]
    public string Branch { get; set; }

    [DataMember]
    public DateTime PublishedDate { get; set; }

    [DataMember]
    public string SpaceReq { get; set; }

    [DataMember]
    public string InstallationDate { get; set; }

    [DataMember]
    public String InstallConfig { get; set; }
  }

  [DataContract]
  public class BRIVETORSettings
  {
        // Last User stats 
        [DataMember]
        public String Profile { get; set; }

        [DataMember]
        public String LastUsername { get; set; }

        [DataMember]
        public DateTime LastLogin { get; set; }

        // OfflineMonitor Stats
        [DataMember]
        public bool OfflineMonitorEnabled { get; set; }
        [DataMember]
        public bool AlwaysOffline { get; set; }
        [DataMember]
        public string OfflinePath { get; set; }
    }

  [DataContract]
  public class BRIVETORUserSettings
  {
    [DataMember]
    public string Username { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public string OAuthToken { get; set; }

    [DataMember]
    public string LegacyData { get; set; } //For converting 0.0.x IS2 fossil to JSON for lime-connect

    [DataMember]
    public DateTime LastLogin { get; set; }

    public bool isProtected { get; private set; }

    /// <summary>
    /// Returns a new encrypted copy and leaves this instance in plain text. Username is not
    /// encrypted because it is passed as the protection context, and Unprotect needs the same value
    /// to decrypt.
    /// </summary>
    public BRIVETORUserSettings Protect()
    {
      BRIVETORUserSettings protectedUser = new BRIVETORUserSettings()
      {
        Username = this.Username,
        LastLogin = this.LastLogin,
        Password = DataProtection.Protect(this.Password, this.Username, false),
        OAuthToken = DataProtection.Protect(this.OAuthToken, this.Username, false),
        LegacyData = DataProtection.Protect(this.LegacyData, this.Username, false),
        isProtected = true
      };

      return protectedUser;
    }

    /// <summary>
    /// Decrypts in place. Username must be unchanged since Protect ran, or the context no longer
    /// matches.
    /// </summary>
    public void Unprotect()
    {
      this.Password = DataProtection.Unprotect(this.Password, this.Username, false);
      this.OAuthToken = DataProtection.Unprotect(this.OAuthToken, this.Username, false);
      this.LegacyData = DataProtection.Unprotect(this.LegacyData, this.Username, false);
      this.isProtected = false;
    }
  }
}

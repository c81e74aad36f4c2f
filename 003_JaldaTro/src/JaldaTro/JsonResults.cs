/*
 * Plain holders whose constructors set every member from a parameter of the same name. Only
 * properties marked DataMember are serialized, under the property name exactly as cased, so
 * renaming a property changes its key in the printed output. Five classes pair errorCode and
 * errorMessage with one data member. ProductInfo nests an InstalledVersion and a list of versions,
 * DisplayProductInfo wraps the product list, and DisplayError carries only the error pair.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro
{
    /// <summary>
    /// Data contracts of the JSON results that the info commands print: an error code, an error
    /// message and the command's data.
    /// </summary>
    [DataContract]
    class CustomEulaInfo
    {
        /// <summary>
        /// Error keys are lower camel case while the data keys are Pascal case. The output keeps
        /// this mix.
        /// </summary>
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        [DataMember]
        public string EulaPath { get; set; }

        /// <summary>
        /// String and string are the same type. The this. prefix is needed because the parameters
        /// share the property names.
        /// </summary>
        public CustomEulaInfo(int errorCode, String errorMessage, String EulaPath)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.EulaPath = EulaPath;
        }
    }

    [DataContract]
    class DependencyInfo
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        /// <summary>
        /// ComponentInfo elements are serialized by the same serializer, so that type must be
        /// serializable by it too.
        /// </summary>
        [DataMember]
        public List<ComponentInfo> Dependencies { get; set; }

        public DependencyInfo(int errorCode, String errorMessage, List<ComponentInfo> Dependencies)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.Dependencies = Dependencies;
        }
    }

    [DataContract]
    class AddOnInfo
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        /// <summary>
        /// A null list is stored as given. The constructor does not replace it with an empty one.
        /// </summary>
        [DataMember]
        public List<ComponentInfo> AddOns { get; set; }

        public AddOnInfo(int errorCode, String errorMessage, List<ComponentInfo> AddOns)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.AddOns = AddOns;
        }
    }

    [DataContract]
    class PreInstallInfo
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        /// <summary>
        /// Plain strings, written as a JSON array in list order.
        /// </summary>
        [DataMember]
        public List<string> PreInstallChecks { get; set; }

        public PreInstallInfo(int errorCode, String errorMessage, List<string> PreInstallChecks)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.PreInstallChecks = PreInstallChecks;
        }
    }

    [DataContract]
    class PostInstallInfo
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }
        [DataMember]
        public List<string> PostInstallUpdates { get; set; }

        public PostInstallInfo(int errorCode, String errorMessage, List<string> PostInstallUpdates)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
            this.PostInstallUpdates = PostInstallUpdates;
        }
    }

    /// <summary>
    /// One product of the catalog: the installed version (empty fields when not installed) and
    /// the available versions.
    /// </summary>
    [DataContract]
    class ProductInfo
    {
        [DataMember]
        public string Name { get; set; }
        /// <summary>
        /// This property holds an InstalledVersion object, so the install data appears as a nested
        /// object under the product.
        /// </summary>
        [DataMember]
        public InstalledVersion InstalledVersion { get; set; }
        [DataMember]
        public List<GuiVersionInfo> AvailableVersions { get; set; }

        public ProductInfo(string Name, InstalledVersion InstalledVersion, List<GuiVersionInfo> AvailableVersions)
        {
            this.Name = Name;
            this.InstalledVersion = InstalledVersion;
            this.AvailableVersions = AvailableVersions;
        }
    }

    [DataContract]
    class InstalledVersion
    {
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string InstallLocation { get; set; }
        /// <summary>
        /// DateTime is a value type and is never null, so a product without an install date still
        /// carries some date value.
        /// </summary>
        [DataMember]
        public DateTime DateInstall { get; set; }

        public InstalledVersion(string Version, string InstallLocation, DateTime DateInstall)
        {
            this.Version = Version;
            this.InstallLocation = InstallLocation;
            this.DateInstall = DateInstall;
        }
    }

    [DataContract]
    class DisplayProductInfo
    {
        /// <summary>
        /// The only member here, so the printed product list is wrapped in an object under the
        /// Products key.
        /// </summary>
        [DataMember]
        public List<ProductInfo> Products { get; set; }

        public DisplayProductInfo(List<ProductInfo> Products)
        {
            this.Products = Products;
        }
    }

    /// <summary>
    /// Has the same two keys as the error part of the other results, so an error prints in the same
    /// shape without a data member.
    /// </summary>
    [DataContract]
    class DisplayError
    {
        [DataMember]
        public int errorCode { get; set; }
        [DataMember]
        public string errorMessage { get; set; }

        public DisplayError(int errorCode, String errorMessage)
        {
            this.errorCode = errorCode;
            this.errorMessage = errorMessage;
        }
    }
}

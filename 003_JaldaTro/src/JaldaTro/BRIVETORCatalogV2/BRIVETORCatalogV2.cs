/*
 * Reads a locally stored version 2 catalog and answers component queries from it. The top-level
 * catalog file lists product ids and shared package ids, and each id resolves to its own JSON file
 * under the data folder's catalog/product or catalog/package directory. CatalogV2Parser's lookups
 * all go catalog, then product, then package, and most also search the catalog's shared packages.
 * None of them caches anything, so every call rereads the files from disk, while BuildCatalogV2
 * fills three static lists that persist between calls. Missing or unreadable files yield null
 * rather than exceptions, so callers must expect null results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using JaldaTro.BRIVETORCatalog;
using System.IO;

namespace JaldaTro.BRIVETORCatalogV2
{
    #region version 2 catalog

    #region JSON Model Definitions
    /// <summary>
    /// Nothing in CatalogV2Parser reads productSuites; the lookups use only the products and
    /// sharedPackages lists.
    /// </summary>
    [DataContract]
    public class CatalogV2ProductSuite
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public List<string> products { get; set; }
    }

    /// <summary>
    /// Only id is used here: GetProduct turns it into the path of the product's own file.
    /// </summary>
    [DataContract]
    public class CatalogV2Product
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string id { get; set; }
    }

    /// <summary>
    /// Its id names a file under catalog/package that GetPackage reads; the lookups never consult
    /// componentType.
    /// </summary>
    [DataContract]
    public class CatalogV2SharedPackage
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string componentType { get; set; }
        [DataMember]
        public string id { get; set; }
    }

    /// <summary>
    /// Root of the catalog file deserialized by GetCatalogV2. The lookups iterate products and
    /// sharedPackages directly after the null check on the catalog itself.
    /// </summary>
    [DataContract]
    public class CatalogV2
    {
        [DataMember]
        public string lastChanged { get; set; }
        [DataMember]
        public List<CatalogV2ProductSuite> productSuites { get; set; }
        [DataMember]
        public List<CatalogV2Product> products { get; set; }
        [DataMember]
        public List<CatalogV2SharedPackage> sharedPackages { get; set; }
        [DataMember]
        public int version { get; set; }
    }

    public class CatalogV2Parser
    {
        /// <summary>
        /// Filled only by BuildCatalogV2 and never read by the lookup methods below. productsList
        /// can hold null for a product whose file was missing or unreadable, and the two package
        /// lists can likewise hold null wherever GetPackage failed.
        /// </summary>
        public static List<ProductV2> productsList = new List<ProductV2>();
        public static List<PackageV2> packagesList = new List<PackageV2>();
        public static List<PackageV2> sharedPackagesList = new List<PackageV2>();
        /// <summary>
        /// Walks the catalog once, appending results in catalog order: each product, then each
        /// package that product lists, then every shared package. Nothing here clears the lists, so
        /// a second call appends a second full set.
        /// </summary>
        public static void BuildCatalogV2()
        {
            CatalogV2 catalogV2 = GetCatalogV2();
            // A missing or unparsable catalog leaves all three lists exactly as they were.
            if (catalogV2 == null)
            {
                Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                return;
            }
            foreach (var product in catalogV2.products)
            {
                // GetProduct returns null for a missing or unreadable file; that product adds a
                // null entry and no packages.
                ProductV2 retProduct = GetProduct(product.id);
                productsList.Add(retProduct);
                foreach (var package in retProduct?.packages ?? new List<ProductV2Package>())
                {
                    var retPackage = GetPackage(package.id);
                    packagesList.Add(retPackage);
                }
            }

            // Shared packages are loaded regardless of whether any product referenced them.
            foreach (var sharedPkg in catalogV2.sharedPackages)
            {
                var retrievedPackage = GetPackage(sharedPkg.id);
                sharedPackagesList.Add(retrievedPackage);
            }
        }

        #region updated V2 APIs
        /// <summary>
        /// Returns the deserialized catalog or null. A missing file and any read or parse exception
        /// both print to the console instead of throwing, which is why every caller checks for
        /// null. The second argument is the date-time pattern handed to the Json helper, the same
        /// one used for product and package files.
        /// </summary>
        public static CatalogV2 GetCatalogV2()
        {
            try
            {
                if (!File.Exists(Constants.LinuxCatalogFile))
                {
                    Console.WriteLine("Catalog is not available, Please refresh from QPM");
                    return null;
                }
                var jsondata = Json.Deserialize<CatalogV2>(File.ReadAllText(Constants.LinuxCatalogFile), "yyyy-MM-dd HH:mm:ss.f");

                return jsondata;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading catalog:" + ex.Message);
                return null;
            }
        }

        public static ProductV2 GetProduct(string productId)
        {

            // Example: productId "abc" resolves to <TalvavanData>/catalog/product/abc.json.
            string jsonFile = Path.Combine(Constants.TalvavanData, "catalog", "product", productId + ".json");
            // A missing file returns null without any message, whereas a parse failure below is
            // also printed.
            if (!File.Exists(jsonFile))
            {
                return null;
            }
            try
            {
                var jsondata = Json.Deserialize<ProductV2>(File.ReadAllText(jsonFile), "yyyy-MM-dd HH:mm:ss.f");
                return jsondata;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Product details:" + ex.Message);
                return null;
            }
        }

        public static PackageV2 GetPackage(string packageId)
        {

            // Same layout as products, under catalog/package; a missing file returns null without
            // a message.
            string jsonFile = Path.Combine(Constants.TalvavanData, "catalog", "package", packageId + ".json");
            if (!File.Exists(jsonFile))
            {
                return null;
            }
            try
            {
                var jsondata = Json.Deserialize<PackageV2>(File.ReadAllText(jsonFile), "yyyy-MM-dd HH:mm:ss.f");
                return jsondata;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in reading Package details:" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Among packages whose componentId matches and whose releaseBranch equals branch (any
        /// branch when branch is empty), returns the one with the highest version. Shared packages
        /// are searched only when no product package qualified, so a qualifying product package
        /// wins even over a newer shared one.
        /// </summary>
        public static PackageV2 GetLatestPackageForComponent(string componentId, string branch = "")
        {
            // The running maximum starts at 0.0, and only a strictly greater version replaces it.
            // Example: matches at 1.2, 1.10 and another 1.10 give the first 1.10, because Version
            // compares each part as a number. A lone match at exactly 0.0 never becomes vkey, so
            // the method returns null.
            Version compVersion = new Version("0.0");
            string vkey = String.Empty;
            List<PackageV2> packages = new List<PackageV2>();
            CatalogV2 catalogV2 = GetCatalogV2();

            if (catalogV2 == null)
            {
                Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                return null;
            }

            foreach (var product in catalogV2.products)
            {
                ProductV2 retProduct = GetProduct(product.id);

                // A product or package whose file is missing or unreadable is skipped.
                foreach (var package in retProduct?.packages ?? new List<ProductV2Package>())
                {
                    var retPackage = GetPackage(package.id);
                    // A package that failed to load gives null here and does not match a non-null
                    // componentId.
                    if (componentId == retPackage?.componentId)
                    {
                        if ((branch == String.Empty) || (retPackage.releaseBranch == branch))
                        {
                            // Version parsing has no try around it in this method, so a matching
                            // package whose version string is not a valid Version throws out to
                            // the caller.
                            Version pkgVersion = new Version(retPackage.version);
                            if (pkgVersion > compVersion)
                            {
                                compVersion = pkgVersion;
                                vkey = retPackage.id;
                            }
                            packages.Add(retPackage);
                        }
                    }
                }
            }

            if (packages.Count == 0)
            {
                foreach (var sharedPackage in catalogV2.sharedPackages)
                {
                    var retrievedPackage = GetPackage(sharedPackage.id);
                    if (componentId == retrievedPackage?.componentId)
                    {
                        if ((branch == String.Empty) || (retrievedPackage.releaseBranch == branch))
                        {
                            Version compVersions = new Version(retrievedPackage.version);
                            if (compVersions > compVersion)
                            {
                                compVersion = compVersions;
                                vkey = retrievedPackage.id;
                            }
                            packages.Add(retrievedPackage);
                        }
                    }
                }
            }

            // The winner is looked up again by id among the collected packages; if two matches
            // share that id, the first one collected is returned.
            foreach (PackageV2 package in packages)
            {
                if (vkey == package.id)
                    return package;
            }

            return null;
        }

        /// <summary>
        /// Returns the first package, product packages before shared ones, whose componentId
        /// matches, whose branch matches (any branch when branch is empty) and whose version equals
        /// the requested one as a Version. Equality compares every part, so a request for "1.2"
        /// does not match a package at "1.2.0".
        /// </summary>
        public static PackageV2 GetPackageForComponentVersion(string componentId, string version, string branch = "")
        {
            CatalogV2 catalogV2 = GetCatalogV2();

            if (catalogV2 == null)
            {
                Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                return null;
            }

            // Parse failures of the requested version or of a package's version are caught below;
            // they are logged and the method returns null.
            try
            {
                Version version2Install = new Version(version);

                foreach (var product in catalogV2.products)
                {
                    ProductV2 retProduct = GetProduct(product.id);
                    foreach (var package in retProduct?.packages ?? new List<ProductV2Package>())
                    {
                        var retPackage = GetPackage(package.id);
                        if (retPackage?.componentId == componentId)
                        {
                            if ((branch == String.Empty) || (retPackage.releaseBranch == branch))
                            {
                                Version pkgVersion = new Version(retPackage.version);
                                if (pkgVersion == version2Install)
                                    return retPackage;
                            }
                        }
                    }
                }

                // Because the product loop returns on the first exact match, shared packages are
                // searched whenever no product package matched exactly, not only when no product
                // package shares the component.
                foreach (var sharedPackage in catalogV2.sharedPackages)
                {
                    var retrievedPackage = GetPackage(sharedPackage.id);
                    if (retrievedPackage?.componentId == componentId)
                    {
                        if ((branch == String.Empty) || (retrievedPackage.releaseBranch == branch))
                        {
                            Version pkgVersion = new Version(retrievedPackage.version);
                            if (pkgVersion == version2Install)
                                return retrievedPackage;
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogException(exp, "Exception occurred in GetLatestPackageForComponent");
            }

            return null;
        }

        /// <summary>
        /// This is an important function to select the right version of a component as available and eligible to install
        /// If a user provide branch and version both then he wants to install specific version on the branch.
        /// If a user just provide version then he wants to install that version
        /// If a user just provide a branch name then he always wants to install the latest on that branch.
        /// If a user does not specify anything then he always wants the latest component
        /// An out parameter is always used to return the version of the component that will be selected for installation
        /// based on the above logic
        /// </summary>
        public static PackageV2 SelectComponent(string componentId, string requestedVersion, string requestedBranch, out System.Version versionToInstall)
        {
            PackageV2 selectedPackage = null;
            int index = 0;
            // Empty and null count alike for both arguments, so an empty branch means any branch.
            // Example: version "2.1" with branch "" gives index 2, an exact-version search over
            // all branches.
            if(!String.IsNullOrEmpty(requestedBranch) && !String.IsNullOrEmpty(requestedVersion))
            {
                index = 3;
            }
            else if(requestedVersion != null && requestedVersion!=String.Empty)
            {
                index = 2;
            }
            else if(requestedBranch != null && requestedBranch!=String.Empty)
            {
                index = 1;
            }
            else
            {
                index = 0;
            }

            switch(index)
            {
                case 0:
                    selectedPackage = GetLatestPackageForComponent(componentId);
                    break;
                case 1:
                    selectedPackage = GetLatestPackageForComponent(componentId, requestedBranch);
                    break;
                case 2:
                    #pragma warning disable
                    // Building the Version here makes a malformed requestedVersion throw from
                    // SelectComponent itself, instead of being caught and logged inside
                    // GetPackageForComponentVersion.
                    Version version = new Version(requestedVersion);
                    #pragma warning restore
                    selectedPackage = GetPackageForComponentVersion(componentId, requestedVersion);
                    break;
                case 3:
                    #pragma warning disable
                    Version v1 = new Version(requestedVersion);
                    #pragma warning restore
                    selectedPackage = GetPackageForComponentVersion(componentId, requestedVersion, requestedBranch);
                    break;
            }

            // versionToInstall is parsed from the selected package's own version string, and it is
            // null when nothing was found.
            versionToInstall = selectedPackage == null ? null : new Version(selectedPackage.version);

            return selectedPackage;

        }
        /// <summary>
        /// Matches on componentName rather than componentId and ignores branches. Returns the
        /// highest Version among product packages, and reads shared packages only when
        /// FullCompareTo reports the product result equal to 0.0.
        /// </summary>
        public static Version GetLatestVersionForComponent(string componentName)
        {

            // Still returns 0.0 when nothing matches; it returns null when the catalog cannot be
            // read or an exception occurs part way through.
            Version compVersion = new Version("0.0");
            CatalogV2 catalogV2 = GetCatalogV2();

            if (catalogV2 == null)
            {
                Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                return null;
            }
            try
            {
                foreach (var product in catalogV2.products)
                {
                    ProductV2 retProduct = GetProduct(product.id);

                    foreach (var package in retProduct?.packages ?? new List<ProductV2Package>())
                    {
                        var retPackage = GetPackage(package.id);
                        if (componentName == retPackage?.componentName)
                        {
                            Version pkgVersion = new Version(retPackage.version);
                            if (pkgVersion > compVersion)
                                compVersion = pkgVersion;
                        }
                    }
                }

                // Example: if product packages matched at 1.4 and 2.0, the result is 2.0 and no
                // shared package file is read.
                if (VersionExtensions.FullCompareTo(compVersion, Version.Parse("0.0")) == 0)
                {
                    foreach (var sharedPackage in catalogV2.sharedPackages)
                    {
                        var retrievedPackage = GetPackage(sharedPackage.id);
                        if (componentName == retrievedPackage?.componentName)
                        {
                            Version compVersions = new Version(retrievedPackage.version);
                            if (compVersions > compVersion)
                                compVersion = compVersions;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure discards the partly computed maximum; null is returned instead.
                Logger.LogException(ex, "Exception occured while getting the latest version of component{0}", componentName);
                return null;
            }

            Logger.Log("Latest version found for component {0} is {1}", componentName, compVersion);
            return compVersion;
        }


        /// <summary>
        /// Adds one ProductFeature for each feature that names componentId among its components, so
        /// a feature listing the id twice yields two entries. Shared packages play no part, because
        /// features belong to products.
        /// </summary>
        public static List<ProductFeature> GetDependentProductFeatures(string componentId)
        {
            List<ProductFeature> productFeatures = new List<ProductFeature>();

            // Any exception ends the scan. It is logged, and the entries collected up to that
            // point are returned; the result is never null.
            try
            {
                CatalogV2 catalogV2 = GetCatalogV2();
                if (catalogV2 == null)
                {
                    Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                    return productFeatures;
                }

                foreach (var product in catalogV2.products)
                {
                    ProductV2 retProduct = GetProduct(product.id);
                    foreach (var feature in retProduct.features)
                    {
                        foreach (var component in feature.components)
                        {
                            if (component == componentId)
                            {
                                productFeatures.Add(new ProductFeature(retProduct.name, retProduct.id, feature.name, feature.id));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception ocurred in GetDependentProductFeatures");
            }

            return productFeatures;
        }
        #endregion updated V2 APIs
    }

    [DataContract]
    public class ComponentV2
    {
        [DataMember]
        public string componentType { get; set; }
        [DataMember]
        public string createdUTC { get; set; }
        [DataMember]
        public string creator { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string downloadURL { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string installType { get; set; }
        [DataMember]
        public bool isObsolete { get; set; }
        [DataMember]
        public bool isThirdParty { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string subtitle { get; set; }
    }

    [DataContract]
    public class PackageV2File
    {
        [DataMember]
        public uint filesize { get; set; }
        [DataMember]
        public string tokenId { get; set; }
        [DataMember]
        public string filename { get; set; }
    }

    /// <summary>
    /// Deserialized from a catalog/package file by GetPackage. The lookups read id, componentId,
    /// componentName, releaseBranch and version, and version must parse as a System.Version (two to
    /// four numeric parts) before they can compare it.
    /// </summary>
    [DataContract]
    public class PackageV2
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string componentId { get; set; }
        [DataMember]
        public string componentType { get; set; }
        [DataMember]
        public string componentName { get; set; }
        [DataMember]
        public List<PackageV2File> files { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string installType { get; set; }
        [DataMember]
        public bool isAutoUpdateEnabled { get; set; }
        [DataMember]
        public bool isAutoUpdateOptional { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public uint notificationDuration { get; set; }
        [DataMember]
        public string packageType { get; set; }
        [DataMember]
        public string productId { get; set; }
        [DataMember]
        public string releaseBranch { get; set; }
        [DataMember]
        public string releaseDateUTC { get; set; }
        [DataMember]
        public string releaseNote { get; set; }
        [DataMember]
        public string targetArch { get; set; }
        [DataMember]
        public string targetOS { get; set; }
        [DataMember]
        public string updateDeadlineUTC { get; set; }
        [DataMember]
        public string updateLevel { get; set; }
        [DataMember]
        public bool updateOfflineOnly { get; set; }
        [DataMember]
        public string updateSchedule { get; set; }
        [DataMember]
        public string version { get; set; }
        /// <summary>
        /// isInstalled and installedComponent are serialized like the other members, but nothing in
        /// this file sets or reads them.
        /// </summary>
        [DataMember]
        public bool isInstalled { get; set; }
        [DataMember]
        public BRIVETORComponent installedComponent { get; set; }
    }

    /// <summary>
    /// components holds the component ids that GetDependentProductFeatures compares with its
    /// componentId argument.
    /// </summary>
    [DataContract]
    public class ProductV2Feature
    {
        [DataMember]
        public List<string> components { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public string featureType { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public string subtitle { get; set; }
    }

    /// <summary>
    /// A product's reference to a package; only id is used, to load the full PackageV2 through
    /// GetPackage.
    /// </summary>
    [DataContract]
    public class ProductV2Package
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string componentType { get; set; }
        [DataMember]
        public string id { get; set; }
    }

    /// <summary>
    /// Deserialized from a catalog/product file by GetProduct. packages drives every package scan,
    /// and features drives GetDependentProductFeatures.
    /// </summary>
    [DataContract]
    public class ProductV2
    {
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string displayName { get; set; }
        [DataMember]
        public List<ProductV2Feature> features { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string name { get; set; }
        [DataMember]
        public List<ProductV2Package> packages { get; set; }
        [DataMember]
        public string productType { get; set; }
        [DataMember]
        public string subtitle { get; set; }
    }
    #endregion
    #endregion

}

/*
 * Holds a deserialized catalog of components, packages, product suites and products, plus a
 * version number and the connected user's details, and answers lookup questions over those lists.
 * Most queries walk each package's componentsV2 entries, match componentId against a component id,
 * and parse version strings to pick the latest version, an exact version or the packages that
 * carry a component. Products reach components through features whose names contain "Core", and
 * those features' id lists are resolved against the components list. Higher-level calls build on
 * lower ones: SelectComponent uses the latest-version and exact-version lookups, GetValidProducts
 * and GetAvailableVersionsForProduct reuse GetAvailablePackages, and isComponentExternal reuses
 * GetPackagesForComponent. Most methods catch exceptions, log them, and return null, false or
 * whatever they had collected so far.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
namespace JaldaTro.BRIVETORCatalog
{
    /// <summary>
    /// This is Catalog class
    /// </summary>
    [DataContract]
    public class Catalog
    {
        /// <summary>
        /// Looked up by exact id in GetComponentFromId, and by name or id ignoring case in
        /// GetComponent.
        /// </summary>
        [DataMember]
        public List<Component> components { get; set; }

        [DataMember]
        public string lastChanged { get; set; }

        /// <summary>
        /// The queries here scan each package's componentsV2 list, not its components list.
        /// </summary>
        [DataMember]
        public List<Package> packages { get; set; }

        /// <summary>
        /// Only checked for null, in ContainsLatestFields.
        /// </summary>
        [DataMember]
        public List<ProductSuite> productSuites { get; set; }

        /// <summary>
        /// Depending on the method, matched by display name ignoring case, by exact id, or by name
        /// or id in lower case.
        /// </summary>
        [DataMember]
        public List<Product> products { get; set; }

        /// <summary>
        /// When this is 0, GetAvailableVersionsForProduct returns no versions.
        /// </summary>
        [DataMember]
        public int version { get; set; }

        /// <summary>
        /// IsToolsAdmin reads its roles; if this is null, that method returns false.
        /// </summary>
        [DataMember]
        public UserDetails userDetails { get; set; }

        /// <summary>
        /// Returns the component object based on the id
        /// </summary>
        public Component GetComponentFromId(string id)
        {
            // A null components list makes Where throw, and the exception is logged and null
            // returned; with duplicate ids, the first in list order wins.
            try
            {
                return components.Where(c => c.id == id).FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetComponentfromId");
            }
            return null;
        }

        /// <summary>
        /// Returns <see cref="Package"/> object for the latest package
        /// </summary>
        public Package GetLatestPackageForComponent(string id, string branch = "")
        {
            // Start value for the scan. A package is selected only when its version is strictly
            // greater, so on equal versions the first package scanned keeps the selection.
            Version identifiedLatestVersionForComponent = new Version("0.0");
            string selectedId = string.Empty;

            try
            {
                foreach (Package package in packages)
                {
                    foreach (PackageComponent packageComponent in package.componentsV2)
                    {
                        if (packageComponent.componentId == id)
                        {
                            // An empty branch accepts every package; otherwise the release branch
                            // must match exactly and case-sensitively.
                            if (branch == string.Empty || package.releaseBranch == branch)
                            {
                                // Versions compare as Version objects, so 1.10 beats 1.2 even
                                // though the text "1.10" sorts lower. A string that cannot be
                                // parsed throws, which ends the scan with a logged null.
                                Version version = new Version(packageComponent.version);
                                if (version > identifiedLatestVersionForComponent)
                                {
                                    identifiedLatestVersionForComponent = version;
                                    selectedId = package.id;
                                }
                            }
                        }
                    }
                }
                // Only the package id was kept, so the package is found again by id. With no
                // match, selectedId stays empty and normally nothing is found. Two packages
                // sharing the selected id make SingleOrDefault throw, which also yields null.
                return packages.Where(p => p.id.Equals(selectedId)).SingleOrDefault(); ;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetLatestPackageForComponent");
            }
            return null;
        }

        /// <summary>
        /// Returns the list of packages for the input component id
        /// </summary>
        public List<Package> GetAllPackagesForComponent(string id)
        {
            List<Package> allPackages = new List<Package>();
            try
            {
                foreach (Package package in packages)
                {
                    foreach (PackageComponent packageComponent in package.componentsV2)
                    {
                        // A package is added once per matching entry, so a package listing the
                        // component twice appears twice, whereas GetPackagesForComponent removes
                        // such repeats. No matches give an empty list; an exception gives null.
                        if (packageComponent.componentId == id)
                        {
                            allPackages.Add(package);
                        }
                    }
                }
                return allPackages;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetAllPackagesForComponent");
            }
            return null;
        }

        /// <summary>
        /// Returns the core <see cref="Feature"/> for the selected product
        /// </summary>
        public Feature GetCoreFeatureForProduct(string Name)
        {
            try
            {
                // Display names compare in the current culture, ignoring case. Two products with
                // the same display name, or two features whose names contain "Core", make
                // SingleOrDefault throw, which is logged and returns null.
                Product selectedProduct = products.Where(p => p.displayName.Equals(Name, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
                // The "Core" test is a case-sensitive substring match, so a feature named
                // "CoreTools" also counts.
                return selectedProduct?.features?.Where(f => f.name.Contains("Core")).SingleOrDefault();
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetCoreFeatureForProduct");
            }
            return null;
        }

        /// <summary>
        /// returns the CoreComponentID for the passed product
        /// </summary>
        public string GetCoreComponentIDFromProduct(string Name)
        {
            try
            {
                // Uses the same product and core-feature lookup as GetCoreFeatureForProduct, so
                // the same duplicate and case rules apply.
                var SelectedProduct = products.Where(p => p.displayName.Equals(Name, StringComparison.CurrentCultureIgnoreCase)).SingleOrDefault();
                var CoreFeature = SelectedProduct?.features?.Where(f => f.name.Contains("Core")).SingleOrDefault();
                if (CoreFeature != null)
                {
                    // Ids are tried in the feature's order, and the first whose catalog component
                    // has componentType exactly "Core" wins; ids not in the catalog are skipped.
                    foreach (string id in CoreFeature.components)
                    {
                        var component = GetComponentFromId(id);
                        if (component != null)
                        {
                            // A component with a null componentType throws here, which ends the
                            // search with a logged null even if a later id would have matched.
                            if (component.componentType.Equals("Core"))
                            {
                                return id;
                            }
                        }
                    }
                }
            }

            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetCoreComponentIDFromProduct");
            }
            return null;

        }

        /// <summary>
        /// Returns the display name of the <see cref="Product"/> corresponding to the ID
        /// </summary>
        /// <param name="productID"></param>
        public string GetProductByID(string productID)
        {
            // No exception handling here, so a null products list, or a matched product with a
            // null displayName, throws to the caller.
            foreach (Product p in products)
            {
                if (p.id == productID)
                {
                    // The comparison is case-sensitive: displayName "Editor" with name "editor"
                    // gives "Editor (editor)", while equal strings give just "Editor".
                    if (p.displayName.Equals(p.name))
                    {
                        return p.displayName;
                    }
                    else
                    {
                        return p.displayName + " (" + p.name + ")";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the <see cref="Image"/>Icon corresponding to a <see cref="Product "/> ID 
        /// </summary>
        /// <param name="productID"></param>
        public Image GetProductIcon(string productID)
        {
            foreach (Product p in products)
            {
                if (p.id == productID)
                {
                    string iconPath = p.logo;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns version of the Catalog object
        /// </summary>
        public int GetCatalogVersion()
        {
            return version;
        }

        /// <summary>
        /// Returns the UserDetails object of the Catalog
        /// </summary>
        public UserDetails GetCatalogUserDetails()
        {
            return this.userDetails;
        }

        /// <summary>
        /// Returns true if the fields updateLevel in package component and productSuites is present in Catalog
        /// </summary>
        /// <returns></returns>
        public bool ContainsLatestFields()
        {
            try
            {
                // Returns false at the first package without componentsV2 or the first entry
                // without updateLevel. An empty packages list leaves only the productSuites check.
                foreach (Package package in packages)
                {
                    if (package.componentsV2 == null)
                    {
                        return false;
                    }
                    foreach (PackageComponent component in package.componentsV2)
                    {
                        if (component.updateLevel == null)
                        {
                            return false;
                        }
                    }
                }

                if (productSuites == null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Unlike most methods here, failures such as a null packages list reach the
                // caller.
                throw;
            }
        }
        /// <summary>
        /// Returns a list of component that are downlaodable/updatable
        /// </summary>
        public List<BRIVETORComponent> GetAvailablePackages(Product product)
        {
            // Produces one entry for each "Core" componentsV2 entry in each package of this
            // product, so a product with three such packages gives three entries.
            List<BRIVETORComponent> comps = new List<BRIVETORComponent>();
            try
            {
                foreach (var package in packages)
                {
                    // Packages without componentsV2 are skipped instead of throwing.
                    if (package.productId == product.id && package.componentsV2 != null)
                    {
                        foreach (var PackageComponent in package.componentsV2)
                        {
                            // Exact, case-sensitive match; entries with a null type are passed
                            // over.
                            if (PackageComponent.componentType != null && PackageComponent.componentType.Equals("Core"))
                            {
                                BRIVETORComponent brivetorComponent = new BRIVETORComponent();
                                brivetorComponent.Name = product.name;
                                // A product id that is not in GUID format throws; the exception is
                                // logged and the entries built so far are returned.
                                brivetorComponent.ProductID = new Guid(product.id);
                                brivetorComponent.Icon = product.logo;
                                brivetorComponent.Description = product.description;
                                brivetorComponent.Subtitle = product.subtitle;

                                brivetorComponent.PublishedDate = PackageComponent.createdUTC;
                                brivetorComponent.Publisher = package.author;
                                brivetorComponent.Version = PackageComponent.version;
                                brivetorComponent.Branch = package.releaseBranch;

                                brivetorComponent.isAutoUpdateEnabled = package.isAutoUpdateEnabled;
                                brivetorComponent.isAutoUpdateOptional = package.isAutoUpdateOptional;
                                UpdateLevel updateLevelEnum = UpdateLevel.NORMAL;

                                // Enum.TryParse overwrites updateLevelEnum even when it fails, so
                                // the NORMAL start value is never copied. When parsing fails (null
                                // text, or text matching no member case-sensitively), the
                                // component keeps its own updateLevel.
                                if (Enum.TryParse(PackageComponent.updateLevel, out updateLevelEnum))
                                {
                                    brivetorComponent.updateLevel = updateLevelEnum;
                                }

                                UpdateSchedule updateScheduleEnum = UpdateSchedule.Anytime;
                                // Same pattern as above: Anytime is only a start value, and a
                                // failed parse leaves the component's own updateSchedule
                                // unchanged.
                                if (Enum.TryParse(PackageComponent.updateSchedule, out updateScheduleEnum))
                                {
                                    brivetorComponent.updateSchedule = updateScheduleEnum;
                                }
                                brivetorComponent.updateDeadlineUTC = PackageComponent.updateDeadlineUTC;
                                brivetorComponent.notificationDuration = PackageComponent.notificationDuration;
                                brivetorComponent.updateOfflineOnly = PackageComponent.updateOfflineOnly;
                                brivetorComponent.releaseNote = PackageComponent.releaseNote;

                                comps.Add(brivetorComponent);
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in GetAvailablePackages");
            }
            return comps;
        }

        /// <summary>
        /// Returns the core feature for the selected product
        /// </summary>
        public Feature GetCoreFeatureFromProduct(Product selectedProduct)
        {
            try
            {
                // A null product or feature list gives null. More than one feature name containing
                // "Core" makes SingleOrDefault throw, which is logged and returns null.
                Feature coreFeature = selectedProduct?.features?.Where(f => f.name.Contains("Core")).SingleOrDefault();
                if (coreFeature != null)
                {
                    return coreFeature;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetCoreFeatureFromProduct");
            }
            return null;
        }

        /// <summary>
        /// Returns list of components from the feature
        /// </summary>
        public List<Component> GetComponentsFromFeature(Feature selectedFeature)
        {
            try
            {
                // A null feature or an empty id list returns null, not an empty list. A null id
                // list throws and is logged, also returning null.
                if (selectedFeature != null && selectedFeature.components.Count() > 0)
                {
                    List<Component> featureComp = new List<Component>();

                    // The result keeps the feature's id order and drops ids not found in the
                    // catalog.
                    foreach (string cID in selectedFeature.components)
                    {
                        Component Comp = GetComponentFromId(cID);
                        if (Comp != null)
                        {
                            featureComp.Add(Comp);
                        }
                    }
                    return featureComp;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetComponentsFromFeature");
            }
            return null;
        }

        /// <summary>
        ///Returns shared components found in packages marked as "Shared"
        /// </summary>
        public List<Component> GetSharedComponents()
        {
            try
            {
                List<Component> sharedComponents = new List<Component>();
                // One set for all packages, so a component in several shared packages is added once.
                HashSet<string> uniqueComponenetIds = new HashSet<string>();

                foreach (Package package in packages)
                {
                    // Package type is compared ignoring case, and null package entries are passed
                    // over. A shared package with null componentsV2 throws, and the whole method
                    // then returns null.
                    if (string.Equals(package?.packageType, "Shared", StringComparison.CurrentCultureIgnoreCase))
                    {
                        foreach (PackageComponent packageComponent in package.componentsV2)
                        {
                            if (uniqueComponenetIds.Add(packageComponent.componentId))
                            {
                                // An id that is not in the catalog is skipped.
                                Component sharedComponent = GetComponentFromId(packageComponent.componentId);
                                if (sharedComponent != null)
                                {
                                    sharedComponents.Add(sharedComponent);
                                }
                            }
                        }
                    }
                }

                return sharedComponents;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetSharedComponents");
            }
            return null;
        }

        /// <summary>
        /// Returns a list of available products
        /// </summary>
        public List<Product> GetValidProducts()
        {
            try
            {
                List<Product> availableProducts = new List<Product>();
                // Calls GetAvailablePackages once per product, so the packages list is rescanned
                // for each product. A product is kept when it has at least one Core entry.
                foreach (Product product in products)
                {
                    if (GetAvailablePackages(product).Count() > 0)
                    {
                        availableProducts.Add(product);
                    }
                }
                return availableProducts;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetValidProducts");
            }
            return null;
        }

        /// <summary>
        /// Returns list of packages for the component
        /// </summary>
        /// <returns></returns>
        public List<Package> GetPackagesForComponent(string componentName)
        {
            try
            {
                // Exact, case-sensitive name match, unlike GetComponent. An unknown name returns
                // null rather than an empty list, and two components with the same name throw and
                // also return null.
                Component selectedComponent = components
                .Where(c => c.name.Equals(componentName))
                .SingleOrDefault();
                if (selectedComponent != null)
                {
                    List<Package> packagesForComponent = new List<Package>();

                    foreach (var package in packages)
                    {
                        foreach (var packageComponent in package.componentsV2)
                        {
                            if (packageComponent.componentId == selectedComponent.id)
                            {
                                // Package does not override Equals, so this drops repeats of the
                                // same package object when it lists the component more than once.
                                if (!packagesForComponent.Contains(package))
                                {
                                    packagesForComponent.Add(package);
                                }
                            }
                        }
                    }
                    return packagesForComponent;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetPackagesForComponent");
            }
            return null;
        }

        public bool isComponent(string name)
        {
            return GetComponent(name) != null;
        }

        public bool isProduct(string name)
        {
            return GetProduct(name) != null;
        }

        public Component GetComponent(string name)
        {
            // Both sides are lowered with the current culture, so "jbxrunnerservice" finds a
            // component named "JBXRunnerService". The argument may also be an id, and the first
            // match in list order wins.
            name = name?.ToLower();
            // A null name or a null components list returns null, but a component whose name or id
            // is null throws to the caller.
            return name != null
                ? this.components
                    ?.Where(c => c.name.ToLower() == name || c.id.ToLower() == name)
                    .FirstOrDefault()
                : null;
        }

        public Product GetProduct(string name)
        {
            // Same rules as GetComponent, applied to product names and ids.
            name = name?.ToLower();
            return name != null
                ? this.products
                    ?.Where(p => p.name.ToLower() == name || p.id.ToLower() == name)
                    .FirstOrDefault()
                : null;
        }

        /// <summary>
        /// Gets all product features associated with the specified component name.
        /// </summary>
        /// <param name="componentName">The name of the component, e.g. JBXRunnerService</param>
        /// <returns></returns>
        public List<ProductFeature> GetDependentProductFeatures(string componentName)
        {
            List<ProductFeature> allProductFeatures = new List<ProductFeature>();

            Component selectedComponent = GetComponent(componentName);
            // An unknown component returns null, while a known component with no dependent
            // features returns an empty list.
            if (selectedComponent == null)
            {
                return null;
            }
            try
            {
                foreach (Product product in this.products)
                {
                    foreach (Feature feature in product.features)
                    {
                        // A feature listing the id twice adds two identical entries. An exception,
                        // such as one from a product with null features, is logged and the entries
                        // found so far are returned.
                        foreach (string id in feature.components)
                        {
                            if (id.Equals(selectedComponent.id))
                            {
                                allProductFeatures.Add(
                                    new ProductFeature(
                                        product.name,
                                        product.id,
                                        feature.name,
                                        feature.id
                                    )
                                );
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(
                    e,
                    "Exception ocurred in GetDependentProductFeatures"
                );
            }
            return allProductFeatures;
        }

        /// <summary>
        /// Returns the feature id and component id pairs of all features in a product.
        /// </summary>
        /// <param name="productID">The id that identifies the product</param>
        /// <returns></returns>
        public List<Tuple<string, string>> GetAllComponentsForProduct(string productID)
        {
            List<Tuple<string, string>> allComponents = new List<Tuple<string, string>>();
            try
            {
                // Exact id match; an unknown id returns an empty list.
                Product selectedProduct = products?.Where(p => p.id.Equals(productID))?.FirstOrDefault();
                if (selectedProduct == null)
                {
                    return allComponents;
                }
                foreach (Feature feature in selectedProduct.features)
                {
                    // store feature id and component tuples in a list.
                    foreach (string componentID in feature.components)
                    {
                        // Pairs are (feature id, component id), so a component used by two
                        // features appears twice with different feature ids. An exception returns
                        // the pairs gathered so far.
                        allComponents.Add(new Tuple<string, string>(feature.id, componentID));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetAllComponentsForProduct");
            }
            return allComponents;
        }

        /// <summary>
        /// To identify if the component is External
        /// </summary>
        public bool isComponentExternal(string componentName)
        {
            // This local list hides the packages field. It is null for an unknown or duplicated
            // name, which gives false.
            List<Package> packages = GetPackagesForComponent(componentName);
            if (packages != null)
            {
                foreach (var package in packages)
                {
                    // One package not marked internal is enough for true; no packages gives false.
                    if (!package.isInternal)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        ///Returns <see cref="Package">package</see> object of the  component with the matching version
        /// </summary>
        public Package GetPackageForComponentVersion(string id, string version, string branch = "")
        {
            string selectedId = string.Empty;

            try
            {
                // The requested version is parsed once, up front; a bad string throws, is logged,
                // and null is returned.
                Version requestedVersion = new Version(version);
                foreach (Package package in packages)
                {
                    foreach (PackageComponent packageComponent in package.componentsV2)
                    {
                        if (packageComponent.componentId == id)
                        {
                            if (branch == string.Empty || package.releaseBranch == branch)
                            {
                                // Version equality treats "1.2" and "1.2.0" as different, so the
                                // requested text must have as many parts as the stored one. The
                                // first matching package in list order is returned.
                                if ((new Version(packageComponent.version)) == requestedVersion)
                                {
                                    return package;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetLatestPackageForComponent");
            }
            return null;
        }

        /// <summary>
        /// Returns <see cref="PackageComponent"/> for the selected component.
        /// If requested version is not mentioned, latest available version is returned.
        /// If requested branch is not mentioned, default latest version for the component is retruned.
        /// </summary>
        public PackageComponent SelectComponent(Component component, string requestedVersion, string requestedBranch, out Version versionToInstall)
        {
            Version versionObj;
            PackageComponent finalComp = null;
            // Encodes which inputs are present: both gives 3, version only gives 2, branch only
            // gives 1, and neither gives 0. Null and empty strings count the same, so branch
            // "beta" with version "" gives 1.
            int comparisonState = !string.IsNullOrEmpty(requestedBranch) && !string.IsNullOrEmpty(requestedVersion) ? 3 :
                requestedVersion != null && requestedVersion != string.Empty ? 2 :
                requestedBranch != null && requestedBranch != string.Empty ? 1 : 0;

            //  Find package file to install.
            switch (comparisonState)
            {
                case 0://  Comparison requires no versioning.
                    // Within the chosen package, entries for this component are ordered by
                    // FullVersion() descending and the first is taken, so if the package lists the
                    // component more than once, the highest wins.
                    finalComp = GetLatestPackageForComponent(component.id)
                        ?.componentsV2?.Where(c => c.componentId == component.id).OrderByDescending(c => new Version(c.version).FullVersion())
                        .FirstOrDefault();
                    break;
                case 1://  Branch only comparison.
                    finalComp = GetLatestPackageForComponent(component.id, requestedBranch)
                        ?.componentsV2?.Where(c => c.componentId == component.id).OrderByDescending(c => new Version(c.version).FullVersion())
                        .FirstOrDefault();
                    break;
                case 2:// version only comparison.
                    // Parsed outside any try block, so an unparsable requestedVersion throws to
                    // the caller before GetPackageForComponentVersion runs.
                    versionObj = new Version(requestedVersion);
                    // SingleOrDefault throws if the found package holds two entries for this
                    // component with that exact version.
                    finalComp = GetPackageForComponentVersion(component.id, requestedVersion)
                        ?.componentsV2?.Where(c => c.componentId == component.id && new Version(c.version).Equals(versionObj))
                        .SingleOrDefault();
                    break;
                case 3:// version and branch comparison
                    versionObj = new Version(requestedVersion);
                    finalComp = GetPackageForComponentVersion(component.id, requestedVersion, requestedBranch)
                        ?.componentsV2?.Where(c => c.componentId == component.id && new Version(c.version).Equals(versionObj))
                        .SingleOrDefault();
                    break;
            }

            // Null when nothing matched, so callers must check the return value or
            // versionToInstall before using either.
            versionToInstall = finalComp == null ? null : new Version(finalComp.version);
            return finalComp;
        }

        /// <summary>
        /// Indicates if administrative functions, such as package management, are available to the connected BRIVETOR user.
        /// provides option to Import / Export / Publish package and Generate and export / Import Pins. 
        /// </summary>
        /// <returns></returns>
        public bool IsToolsAdmin()
        {
            try
            {
                // Roles allowed to use the admin functions
               List<string> allowedRoles = new List<string>() {"ADMIN", "T1ADMIN", "T2ADMIN", "T3ADMIN" }; 
               // Role names must match exactly and case-sensitively. A null userDetails or roles
               // list throws, is logged, and gives false.
               return userDetails.roles.Any(x => allowedRoles.Contains(x)); // Any role matching one of the "allowedRoles" returns true
               
              }
           catch (Exception e)
            {
                Logger.LogException(e, "Exception occured on checking roles");
            }
            return false;
        }


        /// <summary>
        /// Dictionary of all available components and each component's versions supported with the initial null entry
        /// </summary>
        public Dictionary<string, List<string>> GetComponentVersionOptions()
        {
            // Keys are component names rather than ids, so two components sharing a name share one
            // version list.
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>();
            try
            {
                dict[" "] = null; // empty entry to represent no selected component
                // An exception, such as one from a package with null componentsV2, is logged and
                // the entries built so far are returned.
                foreach (var package in packages)
                {
                    foreach (var packageComponent in package.componentsV2)
                    {
                        var comp = GetComponentFromId(packageComponent.componentId)?.name;
                        if (!string.IsNullOrEmpty(comp)) // if component is available
                        {
                            if (!dict.ContainsKey(comp)) // if component is not present in dictionary yet
                            {
                                dict[comp] = new List<String>() { " " }; // create an entry and add initial empty version
                            }
                            // Duplicates are removed by exact string, so "1.0" and "1.0.0" both
                            // appear; versions keep the order in which packages are scanned.
                            if (!dict[comp].Contains(packageComponent.version)) // if version is not present in versions list
                            {
                                dict[comp].Add(packageComponent.version);   // add version to the list
                            }
                        }
                    }
                }
                           }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occured while getting components->available versions");
            }
            return dict;
        }

        /// <summary>
        /// Returns the latest available version for the specified component
        /// </summary>
        /// <param name="componentName">Name of the component</param>
        /// <returns></returns>
        public Version GetLatestVersionForComponent(string componentName)
        {
            // 0.0 is returned both for an unknown component and for one that no package lists, so
            // callers cannot tell these apart from the result.
            Version oldVersion = new Version("0.0");
            try
            {
                // Found by name or id, ignoring case.
                Component component = GetComponent(componentName);
                if (component == null)
                {
                    Logger.LogError("Component {0} is not present on the server", componentName);
                    return oldVersion;
                }
                string id = component.id;
                foreach (var package in packages)
                {
                    foreach (var packageComponent in package.componentsV2)
                    {
                        if (packageComponent.componentId == id)
                        {

                            // Any branch counts here. A version string that fails to parse stops
                            // the scan and returns the highest version seen before it.
                            Version version = new Version(packageComponent.version);
                            if (version > oldVersion)
                            {
                                 oldVersion = version;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occured while getting the latest version of component{0}", componentName);
                return oldVersion;
            }
            Logger.Log("Latest version found for component {0} is {1}", componentName, oldVersion);
            return oldVersion;
        }

        /// <summary>
        /// Returns the available version for a product 
        /// </summary>
        public List<GuiVersionInfo> GetAvailableVersionsForProduct(Product product,out GuiVersionInfo newestVersion)
        {
            newestVersion = new GuiVersionInfo();
            List<GuiVersionInfo> allVersions = new List<GuiVersionInfo>();
            // A catalog whose version is 0 yields no versions and leaves newestVersion at its
            // freshly created value.
            if(version==0){
                return allVersions;
            }
            // Each entry comes from a Core entry of one of this product's packages. There is no
            // try block here, so a version string that cannot be parsed throws to the caller.
            List<BRIVETORComponent> comps = GetAvailablePackages(product);
            foreach (var comp in comps)
            {
                GuiVersionInfo versionInfo = new GuiVersionInfo
                {
                    version = new Version(comp.Version),
                    branch = comp.Branch,
                    ReleaseNotes = comp.releaseNote,
                    Size = Convert.ToInt64(comp.Size),
                    IsAutoUpdateEnabled = comp.isAutoUpdateEnabled,
                    IsAutoUpdateOptional = comp.isAutoUpdateOptional,
                    updateLevel = comp.updateLevel,
                    updateSchedule = comp.updateSchedule,
                    updateDeadlineUTC = comp.updateDeadlineUTC,
                    notificationDuration = comp.notificationDuration,
                    updateOfflineOnly = comp.updateOfflineOnly
                };
                if (!versionInfo.version.FullEquals(new Version("0.0.0.0")))
                {
                    allVersions.Add(versionInfo);
                }

                // The first entry replaces the start value when that value's version is unset.
                // After that, only a strictly higher FullCompareTo result replaces it, so ties
                // keep the earlier entry.
                if (newestVersion.version == null || versionInfo.version.FullCompareTo(newestVersion.version) > 0)
                {
                    newestVersion = versionInfo;
                }
            }
            return allVersions;
        }

        /// <summary>
        /// Returns true if file name is found in the catalog
        /// </summary>
        /// <param name="inputComponentId">Component Id </param>
        /// <param name="inputFileName">File name to be checked in the catalog</param>
        /// <returns>Returns true if file name is found in the catalog</returns>
        public bool IsFilePresent(string inputComponentId, string inputFileName)
        {
            try
            {
                foreach (Package package in packages)
                {
                    foreach (PackageComponent packageComponent in package.componentsV2)
                    {
                        if (packageComponent.componentId == inputComponentId)
                        {
                            // Only the first file of each matching entry is checked, by exact
                            // case-sensitive name. Any package carrying the component counts,
                            // whatever its branch or version, and an exception gives false.
                            if (packageComponent.files != null && packageComponent.files.Count > 0)
                            {
                                string fileName = packageComponent.files[0].filename;
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    if (fileName.Equals(inputFileName))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception while checking for file {0} in catalog", inputFileName);
            }
            return false;
        }

        /// <summary>
        /// Returns list of packages for the component
        /// </summary>
        /// <returns></returns>
        public List<Package> GetPackagesForComponent(string componentName, OSType targetOS)
        {
            try
            {
                // Same component lookup as the one-argument overload: an exact name, with null for
                // an unknown or duplicated name.
                Component selectedComponent = components
                .Where(c => c.name.Equals(componentName))
                .SingleOrDefault();
                if (selectedComponent != null)
                {
                    List<Package> packagesForComponent = new List<Package>();

                    foreach (var package in packages)
                    {
                        // targetOS must equal the OSType member name exactly and case-sensitively;
                        // other packages are ignored.
                        if (package.targetOS == targetOS.ToString())
                        {
                            foreach (var packageComponent in package.componentsV2)
                            {
                                if (packageComponent.componentId == selectedComponent.id)
                                {
                                    if (!packagesForComponent.Contains(package))
                                    {
                                        packagesForComponent.Add(package);
                                    }

                                }
                            }
                        }
                    }
                    return packagesForComponent;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetPackagesForComponent");
            }
            return null;
        }

    }
}

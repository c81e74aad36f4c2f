/*
 * Resolves a product or component name to a package file and stores the path of the fetched file
 * in DownloadedPackagePath. On Windows the name is looked up in the Catalog, first as a component
 * and then as a product; a product expands to the components of its Core features. On other
 * platforms only components are looked up, in CatalogV2 product packages and then shared packages.
 * FetchComponent picks a package version and takes its first file from the cache or downloads it.
 * FetchProduct and FetchComponent read the static catalog field that Fetch sets on Windows, so
 * Fetch must run first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using JaldaTro.BRIVETORCatalog;
using JaldaTro.BRIVETORCatalogV2;

namespace JaldaTro
{
    public static class PackageFetcher
    {
        /// <summary>
        /// Assigned only in the Windows branch of Fetch; every later read of it is also
        /// Windows-only.
        /// </summary>
        private static Catalog catalog;
        /// <summary>
        /// Set only when FetchComponent succeeds; a failed fetch leaves the previous value in
        /// place.
        /// </summary>
        internal static string DownloadedPackagePath;

        /// <summary>
        /// A component match always wins over a product with the same name. componentsOnly skips
        /// the product fallback, which exists only on Windows. If nothing matches, the result is
        /// Unknown.
        /// </summary>
        public static ResultCode Fetch(string name, string version = null, string branch = null, bool AddToCache = true, bool forceDownload = false, bool componentsOnly = false, bool isInteractive = false)
        {

            Component dependentComponent = null;

            if (Platform.isWindows)
            {
                catalog = Downloader.GetCatalog();

                if (catalog == null)
                {
                    Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                    return ResultCode.DownloadError;
                }
                dependentComponent = catalog.GetComponent(name);
            }
            else
            {
                CatalogV2 catalogV2 = CatalogV2Parser.GetCatalogV2();

                if (catalogV2 == null)
                {
                    Console.WriteLine("[Error] : Downloading Product Catalog failed.");
                    return ResultCode.DownloadError;
                }
                foreach (CatalogV2Product catalogProduct in catalogV2.products)
                {
                    // When a product id does not resolve, ?. and ?? turn it into an empty list, so
                    // that product is skipped.
                    foreach (ProductV2Package catalogPackage in CatalogV2Parser.GetProduct(catalogProduct.id)?.packages ?? new List<ProductV2Package>())
                    {
                        PackageV2 package = CatalogV2Parser.GetPackage(catalogPackage.id);
                        // The match is case-sensitive and the loops never break, so if several
                        // packages carry this component name, the last one scanned decides the
                        // component.
                        if (name == package?.componentName)
                        {
                            dependentComponent = new Component()
                            {
                                id = package.componentId,
                                name = package.componentName,
                                componentType = package.componentType
                            };
                            
                        }                        
                    }
                }
                if (dependentComponent == null)
                {
                    // Shared packages are searched only when no product package matched, so a
                    // product package takes precedence.
                    foreach (CatalogV2SharedPackage catalogSharedPackage in catalogV2.sharedPackages)
                    {
                        PackageV2 sharedPackage = CatalogV2Parser.GetPackage(catalogSharedPackage.id);
                        if (name == sharedPackage?.componentName)
                        {
                            dependentComponent = new Component()
                            {
                                id = sharedPackage.componentId,
                                name = sharedPackage.componentName,
                                componentType = sharedPackage.componentType
                            };
                        }
                        
                    }
                }
            }
            
            if (dependentComponent != null)
            {
                return FetchComponent(dependentComponent, version, branch, AddToCache, forceDownload, isInteractive);
            }

            if (!componentsOnly && Platform.isWindows)
            {
                Product product = catalog.GetProduct(name);

                if (product != null)
                {
                    return FetchProduct(product, version, branch, AddToCache, forceDownload, isInteractive);
                }
            }

            Logger.Log("Unknown product/component: '" + name + "'");

            return ResultCode.Unknown;
        }

        private static ResultCode FetchProduct(Product product, string version, string branch, bool AddToCache, bool forceDownload, bool isInteractive = false)
        {
            // Takes the distinct component ids of all Core features and drops nulls. Example: Core
            // [a,b], Core [b,null], Optional [c] gives [a,b].
            List<string> coreComponentIDs = product.features.Where(f => f.featureType == "Core").SelectMany(f => f.components).Distinct().ToList();
            coreComponentIDs = coreComponentIDs.Where(id => id != null).ToList();

            if (coreComponentIDs.Count == 0)
            {
                Logger.Log("Product '" + product.name + "' has no Core components.");
                return ResultCode.Unknown;
            }

            ResultCode result = ResultCode.OK;
            foreach (var componentID in coreComponentIDs)
            {
                // A missing component aborts at once, even if earlier components were already
                // fetched.
                Component component = catalog.GetComponent(componentID);

                if (component == null)
                {
                    Logger.Log("Cannot find the component for product " + product.name + " in the catalog");
                    return ResultCode.UnknownComponent;
                }

                ResultCode res = FetchComponent(component, version, branch, AddToCache, forceDownload, isInteractive);
                // A failure does not stop the loop. The method returns the code of the last
                // failing component, and OK only when all succeed; DownloadedPackagePath ends as
                // the path of the last successful one.
                if (res != ResultCode.OK)
                {
                    result = res;
                }
            }

            return result;
        }

        private static ResultCode FetchComponent(Component component, string version, string branch, bool AddToCache, bool forceDownload, bool isInteractive = false)
        {
            PackageComponent package = null;
            if (Platform.isWindows)
            {                
                package = catalog.SelectComponent(component, version, branch, out Version componentVersion);
                // A null componentVersion means no package matched the requested version or
                // branch; a null version prints as a bare "v".
                if (componentVersion == null)
                {
                    Console.WriteLine("No package found for component " + component.name + " v" + version);
                    return ResultCode.WrongVersion;
                }
                Console.WriteLine(string.Format("Downloading {0} v{1}", component.name, componentVersion));
                Logger.Log(string.Format("Downloading {0} v{1}", component.name, componentVersion));

                if (package?.files == null || package.files.Count == 0)
                {
                    Console.WriteLine("ERROR - Invalid file token!");
                    return ResultCode.CatalogError;
                }
            }
            else
            {   
                PackageV2 packageV2 = CatalogV2Parser.SelectComponent(component.id, version, branch, out Version componentVersion);
                if (componentVersion == null)
                {
                    Console.WriteLine("No package found for component " + component.name + " v" + version);
                    return ResultCode.WrongVersion;
                }
                Console.WriteLine(string.Format("Downloading {0} v{1}", component.name, componentVersion));
                Logger.Log(string.Format("Downloading {0} v{1}", component.name, componentVersion));

                if (packageV2?.files == null || packageV2.files.Count == 0)
                {
                    Console.WriteLine("ERROR - Invalid file token!");
                    return ResultCode.CatalogError;
                }
                package = new PackageComponent
                {
                    files = new List<PackageFile>(),
                    componentId = packageV2.componentId
                };
                foreach (PackageV2File fileV2 in packageV2.files)
                {
                    PackageFile file = new PackageFile()
                    {
                        filename = fileV2.filename,
                        filesize = fileV2.filesize,
                        tokenId = fileV2.tokenId,
                    };
                    package.files.Add(file);
                }
                
            }
            
            string path = null;
            if (!forceDownload)
            {
                // Only the first file's token is used, both for the cache lookup and for the
                // download below; forceDownload skips the cache entirely.
                path = Downloader.GetCachedPackage(package.files[0].tokenId, package.componentId);
            }
            
            if (path == null)
            {
                path = Downloader.DownloadServerPackage(package.files[0], package.componentId, AddToCache, isInteractive);
            }
            else
            {
                Logger.Log("  Found in package cache");
            }

            if (path == null)
            {                
                Console.WriteLine("[Error] : Error downloading package!");
                return ResultCode.DownloadError;
            }

            // When caching is off, the package is also copied into the current directory and that
            // copy becomes the reported path. If the copy fails, the downloaded path is kept.
            if (!AddToCache)
            {
                string dest = Path.Combine(Environment.CurrentDirectory, Path.GetFileName(path));
                if (!CopyFile(path, dest))
                {
                    Logger.Log("  Could not copy package to current folder!");
                    dest = path;
                }
                else
                {
                    path = dest;
                }
            }

            // The path is logged after a fixed identifier prefix.
            Logger.Log(Constants.packageFetcherIdentifier + path);

            DownloadedPackagePath = path;
            
            return ResultCode.OK;
        }



        /// <summary>
        /// Any copy failure is swallowed silently and reported only through the false return value.
        /// </summary>
        private static bool CopyFile(string source, string dest, bool overwrite = true)
        {
            try
            {
                File.Copy(source, dest, overwrite);
                return true;
            }
            catch { }
            return false;
        }
    }
}

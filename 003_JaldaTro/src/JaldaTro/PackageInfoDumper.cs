/*
 * Prints package and product information to the console, as text or JSON. ShowPackageInfo sets the
 * static JSON flag and then chooses between a package-file report, which is not implemented, and a
 * catalog product table. For each product the table compares the installed core component version
 * with the latest available one. Each Get* method loads the package through
 * PackageLoader.LoadPackage and stores the load result in info.Result. It then reads a setting or
 * the target folder, prints the text or its JSON form, and also returns it through the out
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldaTro.BRIVETORCatalog;

namespace JaldaTro
{
    public class PackageInfoDumper
    {
        /// <summary>
        /// Shared static state: each ShowPackageInfo call overwrites it, and ShowProductInfo reads
        /// it.
        /// </summary>
        static bool isJsonOutput = false;

        public static ResultCode ShowPackageInfo(RuntimeInfo info, bool isJson = false)
        {
            isJsonOutput = isJson;

            // A path to an existing package file takes precedence over the component name, and
            // that route currently returns NotImplemented.
            if (info.PackageFile != null && File.Exists(info.PackageFile))
            {
                return ShowBRIVETORPackageInfo(info);
            }

            return ShowProductInfo(info.ComponentName);
        }

        private static ResultCode ShowBRIVETORPackageInfo(RuntimeInfo info)
        {
            return ResultCode.NotImplemented;
        }

        private static ResultCode ShowProductInfo(string productName)
        {
            bool newVersionAvailable = false;
            bool installed = false;

            var PredefinedProductInfo = new List<ProductInfo>();

            Catalog catalog = Downloader.GetCatalog(false, true);
            if (catalog != null)
            {
                // A null productName lists every product; otherwise the match is case-insensitive
                // through ToLower on both sides. The results are sorted by name.
                var products = catalog.products
                                .Where(p => productName == null || productName.ToLower() == p.name.ToLower())
                                .OrderBy(p => p.name)
                                .ToList();

                if (products != null && products.Count > 0)
                {
                    if(!isJsonOutput)
                    {
                        // The header column widths line up with the -30 and -12 alignments in the
                        // row format below.
                        Console.WriteLine("Product                         Installed     Available   ");
                        Console.WriteLine("------------------------------  ------------  ------------");
                    }

                    foreach (var product in products)
                    {
                        GuiVersionInfo latestVersion;
                        List<GuiVersionInfo> availableVersions = catalog.GetAvailableVersionsForProduct(product, out latestVersion);
                        BRIVETORComponent installedVersion = ComponentHelper.GetInstalledProductCoreComponent(product.id);
                        // installed is overwritten for each product, so after the loop it reflects
                        // only the last product in name order. newVersionAvailable instead stays
                        // true once any product shows an upgrade.
                        installed = installedVersion != null;
                        string currentVersion = installed ? "v" + installedVersion.VersionFull : "";
                        // An upgrade needs an installed version and a strictly greater latest full
                        // version. Example: installed 1.2.0 with latest 1.3.0 gives [upgrade];
                        // with latest 1.2.0 it does not.
                        bool avaialbleUpgrade = installed && latestVersion != null &&
                                                    latestVersion.version.FullVersion() > installedVersion.VersionObj.FullVersion();
                        if (avaialbleUpgrade)
                            newVersionAvailable = true;
                        string upgrade = avaialbleUpgrade ? " [upgrade]" : "";
                        
                        if (!isJsonOutput)
                            Console.WriteLine($"{product.name,-30}  {currentVersion,-12}  v{latestVersion?.version.FullVersion(),-12} {upgrade}");
                        else
                        {
                            // When the product is not installed, the version and location are null
                            // and the install date is its default value. Available versions are
                            // listed newest first.
                            var productInfo = new ProductInfo(
                                                    product.name,
                                                    new InstalledVersion(installedVersion?.Version, installedVersion?.InstallLocation, installedVersion != null ? installedVersion.DateInstall : default),
                                                    availableVersions.OrderByDescending(x => x.version).ToList());
                            
                            PredefinedProductInfo.Add(productInfo);
                        }
                    }

                    if (isJsonOutput)
                    {
                        // A single JSON document holding all products is written after the loop,
                        // rather than one per product.
                        Console.WriteLine(Json.Serialize(new DisplayProductInfo (PredefinedProductInfo)));
                    }
                }
                else
                {
                    var errorMessage = "Product not found in catalog.";
                    if(!isJsonOutput)
                        Console.WriteLine(errorMessage);
                    else
                        Console.WriteLine(Json.Serialize(new DisplayError(203, errorMessage)));

                    Logger.LogError(errorMessage);
                    return ResultCode.CatalogError;
                }
            }
            else
            {
                var errorMessage = "Error downloading Product Catalog.";

                if(!isJsonOutput)
                    Console.WriteLine(errorMessage);
                else
                    Console.WriteLine(Json.Serialize(new DisplayError(202, errorMessage)));

                Logger.LogError(errorMessage);
                return ResultCode.DownloadError;
            }

            // Return precedence: NotInstalled if the last listed product is not installed, then OK
            // if no product has an upgrade, otherwise NewVersionAvailable. Example: the last
            // product is installed and another has an upgrade, giving NewVersionAvailable.
            if (!installed)
            {
                return ResultCode.NotInstalled;
            }

            if (!newVersionAvailable)
            {
                return ResultCode.OK;
            }            

            return ResultCode.NewVersionAvailable;
        }

        /// <summary>
        /// Only the file-name part of the txtEULAPath setting is kept and joined to ResourceFolder.
        /// Example: "docs/eula.txt" becomes ResourceFolder/eula.txt. A missing setting or missing
        /// file yields JSON code 2 and FileNotFound; a load failure passes the loader's code
        /// through.
        /// </summary>
        public static ResultCode GetCustomEULA(RuntimeInfo info, out string EulaPath)
        {
            ResultCode result = ResultCode.OK;
            result = info.Result = PackageLoader.LoadPackage(info);
            string eulaFile = "";
            if (result == ResultCode.OK)
            {
                string eulaFileName = info.Package?.Settings.ItemValue("txtEULAPath");
                if (eulaFileName != null && !string.IsNullOrEmpty(eulaFileName))
                {
                    eulaFile = Path.Combine(info.ResourceFolder, Path.GetFileName(eulaFileName));
                    if (File.Exists(eulaFile))
                    {
                        EulaPath = Json.Serialize(new CustomEulaInfo((int)info.Result, "OK", eulaFile));
                    }
                    else
                    {
                        EulaPath = Json.Serialize(new CustomEulaInfo(2, "EULA File not found at location", ""));
                        result = ResultCode.FileNotFound;
                    }
                }
                else
                {
                    EulaPath = Json.Serialize(new CustomEulaInfo(2, "Use Default Eula", ""));
                    result = ResultCode.FileNotFound;
                }
            }
            else
            {
                EulaPath = Json.Serialize(new CustomEulaInfo((int)info.Result, "Cannot Load Package", ""));
                Logger.LogError("Cannot Load Package to get EULA Path");
            }
            // The JSON is printed to the console as well as returned through the out parameter.
            Console.WriteLine(EulaPath);
            return result;
        }

        /// <summary>
        /// Works like GetCustomEULA but reads txtReleaseNotesPath. It prints and returns the same
        /// kind of JSON status, with code 2 when the setting or the file is missing.
        /// </summary>
        public static ResultCode GetReleaseNotes(RuntimeInfo info, out string ReleaseNotesPath)
        {
            ResultCode result = ResultCode.OK;
            result = info.Result = PackageLoader.LoadPackage(info);
            string releaseFile = "";
            if (result == ResultCode.OK)
            {
                string releaseFileName = info.Package?.Settings.ItemValue("txtReleaseNotesPath");
                if (releaseFileName != null && !string.IsNullOrEmpty(releaseFileName))
                {
                    releaseFile = Path.Combine(info.ResourceFolder, Path.GetFileName(releaseFileName));
                    if (File.Exists(releaseFile))
                    {
                        ReleaseNotesPath = Json.Serialize(new ReleaseNotesInfo((int)info.Result, "OK", releaseFile));
                    }
                    else
                    {
                        ReleaseNotesPath = Json.Serialize(new ReleaseNotesInfo(2, "Release Notes file Not present at given location", ""));
                        result = ResultCode.FileNotFound;
                    }
                }
                else
                {
                    ReleaseNotesPath = Json.Serialize(new ReleaseNotesInfo(2, "Release Notes path not set", ""));
                    result = ResultCode.FileNotFound;
                }
            }
            else
            {
                ReleaseNotesPath = Json.Serialize(new ReleaseNotesInfo((int)info.Result, "Cannot Load Package", ""));
                Logger.LogError("Cannot Load Package to get Release Notes Path");
            }
            Console.WriteLine(ReleaseNotesPath);
            return result;
        }

        /// <summary>
        /// Prints info.TargetFolder as it stands after the load, or an empty line if the load
        /// failed.
        /// </summary>
        public static ResultCode GetTargetDirectory(RuntimeInfo info, out string TargetDirectory)
        {
            ResultCode result = ResultCode.OK;
            result = info.Result = PackageLoader.LoadPackage(info);
            if (result == ResultCode.OK)
            {
                TargetDirectory = info.TargetFolder;
            }
            else
            {
                TargetDirectory = "";
            }
            Console.WriteLine(TargetDirectory);
            return result;
        }

        /// <summary>
        /// Passes through the raw chkCustomPathRequired setting string. A null value, for example
        /// when no package object is present, prints as an empty line.
        /// </summary>
        public static ResultCode IsCustomPathRequired(RuntimeInfo info, out string CustomPathRequired)
        {
            ResultCode result = ResultCode.OK;
            result = info.Result = PackageLoader.LoadPackage(info);
            if (result == ResultCode.OK)
            {
                CustomPathRequired = info.Package?.Settings.ItemValue("chkCustomPathRequired");
            }
            else
            {
                CustomPathRequired = "";
            }
            Console.WriteLine(CustomPathRequired ?? "");
            return result;
        }

        /// <summary>
        /// On success the dictionary holds five keys, with nulls replaced by empty strings; on
        /// failure it stays empty. Either way, the JSON carries info.Result as its code.
        /// </summary>
        public static ResultCode GetPackageProperties(RuntimeInfo info, out string PackageProperties)
        {
            string status = "";
            Dictionary<string, string> PackageInfo = new Dictionary<string, string>();
            ResultCode result = ResultCode.OK;
            result = info.Result = PackageLoader.LoadPackage(info);
            if (result == ResultCode.OK)
            {
                string EulaFileName = info.Package?.Settings.ItemValue("txtEULAPath");
                string ReleaseFileName = info.Package?.Settings.ItemValue("txtReleaseNotesPath");
                string PackageTargetFolder = info.TargetFolder;
                string CustomPathRequired = info.Package?.Settings.ItemValue("chkCustomPathRequired");
                string EnableMultipleInstall = info.Package?.Settings.ItemValue("chkEnableMultipleInstall");

                PackageInfo.Add("EulafileName", EulaFileName ?? "");
                PackageInfo.Add("ReleasefileName", ReleaseFileName ?? "");
                PackageInfo.Add("TargetDirectory", PackageTargetFolder ?? "");
                PackageInfo.Add("CustomPathRequired", CustomPathRequired ?? "");
                PackageInfo.Add("EnableMultipleInstall", EnableMultipleInstall ?? "");

                status = "OK";
            }
            else
            {
                status = "Cannot Load Package";
                Logger.LogError("Cannot Load Package to retrieve its properties");
            }
            PackageProperties = Json.Serialize(new PackagePropertiesInfo((int)info.Result, status, PackageInfo));
            Console.WriteLine(PackageProperties);
            return result;
        }
    }
}

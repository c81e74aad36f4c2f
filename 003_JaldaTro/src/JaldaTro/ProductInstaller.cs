/*
 * Upgrades the installed components of one product from the downloaded catalog and prints its
 * progress to the console. UpgradeProduct finds the installed components with a matching product
 * name and looks each one up in the catalog. It collects those that have a newer catalog version.
 * It then passes each pair to UpgradePackage, which downloads the component's first file and
 * installs it through ComponentInstaller. The NewerVersion set during the check is the version
 * that UpgradePackage prints.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace JaldaTro
{
    class ProductInstaller
    {
        /// <summary>
        /// Compares product names case-insensitively and upgrades every installed component of that
        /// product. Returns OK when nothing needs upgrading or every upgrade succeeds; when some
        /// upgrades fail, the others still run and the last failure code is returned.
        /// </summary>
        public static ResultCode UpgradeProduct(String productName)
        {
            List<BRIVETORComponent> list = ComponentHelper.GetInstalledComponents();

            // If GetInstalledComponents returns null, matchlist stays null and is reported as not
            // installed. Components without a product name never match.
            List<BRIVETORComponent> matchlist = list?.Where(p => p.ProductName?.ToLower() == productName.ToLower()).Select(p => p).ToList();
            if(matchlist == null || matchlist.Count == 0)
            {
                Console.WriteLine( $"Product/Component '{productName}' is not installed.");
                return ResultCode.NotInstalled;
            }

            // The catalog is fetched only once at least one matching component is installed.
            var catalog = Downloader.GetCatalog();
            if (catalog == null)
            {
                Console.WriteLine("Error downloading Product Catalog.");
                return ResultCode.DownloadError;
            }

            List<Tuple<BRIVETORComponent,BRIVETORCatalog.PackageComponent>> upgrades = new List<Tuple<BRIVETORComponent,BRIVETORCatalog.PackageComponent>>();

            foreach (var product in matchlist)
            {
                // product.Version must parse as a Version. A malformed string throws here, which
                // ends the whole upgrade.
                Version current = new Version(product.Version);
                Console.Write($"{product.ComponentName} v{current.FullVersion()}  : ");

                // Catalog ids are strings, so the installed ComponentID is converted with ToString
                // before matching.
                BRIVETORCatalog.Component component = catalog.components.Where(c => c.id == product.ComponentID.ToString()).FirstOrDefault();
                var package = component == null ? null : catalog.GetLatestPackageForComponent(component.id);
                // Takes this component's entry with the highest version from its latest package.
                // If there is no catalog component or package, the null-conditionals leave the
                // result null and the component is reported as "Unknown component".
                var components = package?.componentsV2.Where(c => c.componentId == component.id).OrderByDescending(c => new Version(c.version).FullVersion()).FirstOrDefault();
                if(components != null)
                {
                    Version avail = new Version(components.version);
                    if (avail.FullVersion() > current.FullVersion())
                    {
                        // Stored as four-part text such as 1.2.1.0.
                        product.NewerVersion = avail.FullVersion().ToString();
                        Console.WriteLine($"v{avail.FullVersion()} available");
                        upgrades.Add(Tuple.Create(product, components));
                    }
                    else
                        Console.WriteLine("current");
                }
                else
                    Console.WriteLine("Unknown component");
            }
            if(upgrades.Count == 0)
            {
                Console.WriteLine("No upgrade required");
                return ResultCode.OK;
            }
            ResultCode result = ResultCode.OK;
            // Every queued upgrade runs even after an earlier one fails.
            foreach (var upgrade in upgrades)
            {
                ResultCode res = UpgradePackage(upgrade.Item1, upgrade.Item2);
                if (res != ResultCode.OK)
                    result = res;
            }

            return result;
        }

        static ResultCode UpgradePackage(BRIVETORComponent Info, BRIVETORCatalog.PackageComponent package)
        {
            Console.WriteLine($"Upgrading {Info.ComponentName} to v{Info.NewerVersion}");
            // The download uses files[0], so a component without files is skipped as well.
            if(package.fileTokens == null || package.fileTokens.Count == 0 || package.files == null || package.files.Count == 0)
            {
                Console.WriteLine($"  Invalid file token for {Info.ComponentName}, skipping");
                return ResultCode.CatalogError;
            }
            // Only the first listed file of the component is downloaded.
            var pkgPath = Downloader.GetPackage( Info.ComponentID.ToString(), package.files[0]);
            if(pkgPath == null)
            {
                Console.WriteLine($"  Error downloading package!");
                return ResultCode.DownloadError;
            }
            // The downloaded package is passed to AddOrRemove with true, and its result becomes
            // this component's result.
            return ComponentInstaller.AddOrRemove(pkgPath, true);
        }
    }
}

/*
 * Tests component selection from catalog V1 and V2 data and the upgrade run. The constructor
 * redirects the data folder, catalog file, component store and settings store under a temporary
 * root. The private static catalog field of Downloader is read by reflection and saved before each
 * test, then written back in Dispose, so a catalog that one test plants there does not carry into
 * other tests. Dispose restores that field first, then undoes the redirection, then deletes the
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JaldaTro;
using JaldaTro.BRIVETORCatalog;
using JaldaTro.BRIVETORCatalogV2;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// Component selection from the catalog and the upgrade run. The data folder, the catalog file
    /// and the component store are pointed at a temporary folder through Constants for each test.
    /// </summary>
    public class CatalogTests : IDisposable
    {
        /// <summary>
        /// Each test catalog refers to components only by these id strings. A is listed second in
        /// the package, so selection has to match by id and cannot simply take the first entry.
        /// </summary>
        const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002";
        readonly string root = Directory.CreateTempSubdirectory("catalogtests-").FullName;
        readonly IDisposable folders;
        /// <summary>
        /// GetField looks this private static field up by its name. If the name no longer matches,
        /// the result is null and the GetValue call in the constructor throws.
        /// </summary>
        readonly FieldInfo cached = typeof(Downloader).GetField("_currCatalog", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object savedCatalog;

        public CatalogTests()
        {
            // Redirect is given the Constants member names as strings. The handle it returns is
            // kept so Dispose can undo the redirection.
            folders = MachineState.Redirect(root, nameof(Constants.TalvavanData), nameof(Constants.LinuxCatalogFile),
                nameof(Constants.DBComponents), nameof(Constants.DBSettings));
            savedCatalog = cached.GetValue(null);
        }

        public void Dispose()
        {
            cached.SetValue(null, savedCatalog);
            folders.Dispose();
            Directory.Delete(root, true);
        }

        // one package on branch "main" holding B then A, both at 1.0.0
        static Catalog TwoComponentCatalog() => new Catalog
        {
            components = new List<Component> { new Component { id = A, name = "A" }, new Component { id = B, name = "B" } },
            packages = new List<Package>
            {
                new Package { id = "both", releaseBranch = "main", componentsV2 = new List<PackageComponent>
                {
                    new PackageComponent { componentId = B, version = "1.0.0" },
                    new PackageComponent { componentId = A, version = "1.0.0" },
                } },
            },
        };

        [Fact]
        public void SelectComponent_ReturnsTheAskedComponentOfAPackageThatHoldsSeveral()
        {
            Catalog catalog = TwoComponentCatalog();
            Component a = catalog.GetComponentFromId(A);
            // These four pairs leave the version and the branch each either null or set. The
            // lookup by id is therefore checked with and without each filter.
            foreach (var (version, branch) in new[] { ((string)null, (string)null), (null, "main"), ("1.0.0", null), ("1.0.0", "main") })
            {
                PackageComponent selected = catalog.SelectComponent(a, version, branch, out Version toInstall);
                Assert.Equal(A, selected?.componentId);
                Assert.Equal(new Version(1, 0, 0), toInstall);
            }
        }

        [Fact]
        public void UpgradeProduct_ReturnsTheFailureOfAnUpgrade()
        {
            // The upgrade takes this planted catalog. The stored component A is at 0.9.0, which is
            // below the package's 1.0.0, so an upgrade of A is attempted.
            cached.SetValue(null, TwoComponentCatalog());
            using (var db = new QIKdb())
                db.SaveComponent(new BRIVETORComponent { ComponentID = Guid.Parse(A), ComponentName = "A", ProductName = "P", Version = "0.9.0" });

            // A's package lists no file tokens, so its upgrade fails
            Assert.Equal(ResultCode.CatalogError, ProductInstaller.UpgradeProduct("P"));
        }

        // a catalog V2 index whose first product and package files, and first shared package file, are missing
        void WriteCatalogV2()
        {
            // Creates the parent folder first, because the product and package subfolders under
            // the temporary root do not exist yet.
            void Write(string path, string json)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, json);
            }
            string data = Path.Combine(Constants.TalvavanData, "catalog");
            // The index lists products p0 and p1 and shared packages s0 and s1. Only p1.json,
            // k1.json and s1.json are written, so p0, k0 and s0 have no file behind them.
            Write(Constants.LinuxCatalogFile, "{\"version\":3,\"products\":[{\"id\":\"p0\"},{\"id\":\"p1\"}],\"sharedPackages\":[{\"id\":\"s0\"},{\"id\":\"s1\"}]}");
            Write(Path.Combine(data, "product", "p1.json"), "{\"id\":\"p1\",\"packages\":[{\"id\":\"k0\"},{\"id\":\"k1\"}]}");
            Write(Path.Combine(data, "package", "k1.json"), $"{{\"id\":\"k1\",\"componentId\":\"{A}\",\"version\":\"1.0.0\"}}");
            Write(Path.Combine(data, "package", "s1.json"), $"{{\"id\":\"s1\",\"componentId\":\"{B}\",\"version\":\"2.0.0\"}}");
        }

        [Fact]
        public void BuildCatalogV2_SkipsAProductWhoseFileIsMissing()
        {
            WriteCatalogV2();
            try
            {
                // Building has to get past the absent p0, k0 and s0 files and still collect k1 and
                // s1.
                CatalogV2Parser.BuildCatalogV2();
                Assert.Contains(CatalogV2Parser.packagesList, p => p?.id == "k1");
                Assert.Contains(CatalogV2Parser.sharedPackagesList, p => p?.id == "s1");
            }
            finally
            {
                // The parser keeps these lists in static fields. They are emptied even when an
                // assertion fails, or later tests would see these entries.
                CatalogV2Parser.productsList.Clear();
                CatalogV2Parser.packagesList.Clear();
                CatalogV2Parser.sharedPackagesList.Clear();
            }
        }

        [Fact]
        public void SelectAndFetchV2_SkipProductAndPackageFilesThatAreMissing()
        {
            WriteCatalogV2();
            foreach (var (id, package, version) in new[] { (A, "k1", "1.0.0"), (B, "s1", "2.0.0") })
            {
                // Both the unversioned and the versioned lookup have to pass over the missing
                // files and reach k1 for A and s1 for B.
                Assert.Equal(package, CatalogV2Parser.SelectComponent(id, null, null, out _)?.id);
                Assert.Equal(package, CatalogV2Parser.SelectComponent(id, version, null, out _)?.id);
            }
            // A product name that the catalog does not list makes Fetch report Unknown.
            Assert.Equal(ResultCode.Unknown, PackageFetcher.Fetch("Unlisted"));
        }
    }
}

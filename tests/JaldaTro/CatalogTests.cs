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
        const string A = "aaaaaaaa-0000-0000-0000-000000000001", B = "bbbbbbbb-0000-0000-0000-000000000002";
        readonly string root = Directory.CreateTempSubdirectory("catalogtests-").FullName;
        readonly IDisposable folders;
        readonly FieldInfo cached = typeof(Downloader).GetField("_currCatalog", BindingFlags.NonPublic | BindingFlags.Static);
        readonly object savedCatalog;

        public CatalogTests()
        {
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
            foreach (var (version, branch) in new[] { ((string)null, (string)null), (null, "main"), ("1.0.0", null), ("1.0.0", "main") })
            {
                PackageComponent selected = catalog.SelectComponent(a, version, branch, out Version toInstall);
                Assert.Equal(A, selected?.componentId);
                Assert.Equal(new Version(1, 0, 0), toInstall);
            }
        }
    }
}

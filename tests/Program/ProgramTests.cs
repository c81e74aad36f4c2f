/*
 * Runs brivetor verbs through Brivetor.Run with a fresh product name and product id for each test.
 * The package comes from AppPackage over a temporary src tree, which holds a shell script and a
 * data file, and a res folder with the EULA. Package writes it with AES and GZIP into the test
 * folder, and a callback and extra setting pairs can change it. Dispose uninstalls the product if
 * a component of that name is still recorded, deletes any copy named after it in the package
 * repository, gives back the package cache and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using JaldaTro;
using Talvavan.BRIVETOR;
using Xunit;

namespace Tests.Program
{
    /// <summary>
    /// Each job as a user runs it: the built brivetor.dll as a child process, checked by exit code, output and
    /// files. Installs go to a temporary folder (-config) and are uninstalled again; the package cache, where
    /// the program unpacks package resources, is set aside.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "progtest-" + Path.GetRandomFileName());
        /// <summary>
        /// The dot is removed from the random file name so the product name is one word. A fresh
        /// name keeps records from other runs apart.
        /// </summary>
        readonly string name = "ProgTest" + Path.GetRandomFileName().Replace(".", "");
        readonly string target;
        readonly string productID = Guid.NewGuid().ToString();
        readonly IDisposable cache = MachineState.SetAside(Constants.BRIVETORPackageCache);

        public ProgramTests()
        {
            target = Path.Combine(dir, "target");
            Directory.CreateDirectory(Path.Combine(dir, "src", "bin"));
            Directory.CreateDirectory(Path.Combine(dir, "res"));
            // The script echoes its arguments and exits with 3, which the start test expects back
            // as the exit code.
            File.WriteAllText(Path.Combine(dir, "src", "hello.cmd"), "#!/bin/sh\necho \"hello $*\"\nexit 3\n");
            // This mode makes the script executable, so start can run it after install.
            File.SetUnixFileMode(Path.Combine(dir, "src", "hello.cmd"), (UnixFileMode)0x1ED);
            File.WriteAllText(Path.Combine(dir, "src", "bin", "data.txt"), "data");
            File.WriteAllText(Path.Combine(dir, "res", "eula.txt"), "EULA");
        }

        public void Dispose()
        {
            // A test that stopped halfway may leave the component recorded. Uninstalling here
            // keeps that record from outliving the test.
            if (ComponentHelper.GetInstalledComponent(name) != null)
                Run("uninstall", name, "-force", "-config", target);
            // File.Delete does nothing when the file is absent, so only the repository folder is
            // checked.
            if (Directory.Exists(Constants.BRIVETORPackageRepository))
                File.Delete(Path.Combine(Constants.BRIVETORPackageRepository, name + ".brivetor"));
            cache.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Settings are name and value pairs placed after txtProductID, so
        /// Package("chkCustomPathRequired", "True") sets one property.
        /// </summary>
        string Package(params string[] settings) => Package(null, settings);

        string Package(Action<BRIVETORPackage> change, string[] settings)
        {
            var package = PackageWriter.AppPackage(name, "1.0.0.0", Path.Combine(dir, "src"), Path.Combine(dir, "res"), new[] { "txtProductID", productID }.Concat(settings).ToArray());
            change?.Invoke(package);
            string file = Path.Combine(dir, name + ".brivetor");
            PackageWriter.Write(file, package, new QCCParameters(true, CompressMethod.GZIP));
            return file;
        }

        /// <summary>
        /// Returns the exit code and the captured output of one run.
        /// </summary>
        static (int code, string output) Run(params string[] args) => Brivetor.Run(null, args);

        void Install(string package)
        {
            var (code, output) = Run("install", package, "-config", target);
            // The output is passed as the failure message, so a failed install shows what the
            // program printed.
            Assert.True(code == 0, output);
        }

        [Fact]
        public void InstallWritesFilesAndInfoListsIt()
        {
            Install(Package());
            Assert.Equal("data", File.ReadAllText(Path.Combine(target, "bin", "data.txt")));
            Assert.Equal(target, ComponentHelper.GetInstalledComponent(name).InstallLocation);
            Assert.InRange(ComponentHelper.GetInstalledComponent(name).DateInstall, DateTime.Now.AddMinutes(-5), DateTime.Now);
            // no one but the owner may write the installed folders and files
            Assert.All(new[] { target, Path.Combine(target, "hello.cmd"), Path.Combine(target, "bin", "data.txt") }, path => Assert.False(File.GetUnixFileMode(path).HasFlag(UnixFileMode.OtherWrite), path));

            // info lists the catalog's products with the installed version
            string catalog = Constants.LinuxCatalogFile;
            // The catalog folder is set aside while this block runs, so the one-product catalog
            // written here is the one info reads.
            using (MachineState.SetAside(Path.GetDirectoryName(catalog)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(catalog));
                File.WriteAllText(catalog, "{\"version\":1,\"products\":[{\"id\":\"" + productID + "\",\"name\":\"" + name + "\",\"features\":[]}],\"components\":[],\"packages\":[]}");
                var (code, output) = Run("info", name);
                Assert.Equal(0, code);
                // info prints the product name, whitespace, then v followed by the installed
                // version.
                Assert.Matches(name + @"\s+v1\.0\.0\.0", output);
            }
        }

        [Fact]
        public void InstallStopsAtAPrerequisiteThatFails()
        {
            // the first framework is not selected, the second cannot be downloaded: with or without pre-install checks
            var frameworks = new SerializableTable();
            // These are the columns the framework table uses; every cell in a row is a string,
            // flags included.
            foreach (string column in new[] { "Framework", "Select", "Embed", "URLorServerlocation", "MinVersion", "MaxVersion" })
                frameworks.Columns.Add(column);
            frameworks.Rows.Add("Perl", "False", "False", "", "", "");
            // Only JRE is selected, and its address cannot be reached, so its download fails.
            frameworks.Rows.Add("JRE", "True", "False", "http://127.0.0.1:9/jre.exe", "", "");
            string config = Path.Combine(dir, "config.json");
            File.WriteAllText(config, "{\"CustomInstallPath\":\"" + target + "\",\"PreInstallChecks\":[\"Perl\",\"JRE\"]}");
            // The install must fail with FrameworkInstallationError both when a target folder is
            // given and when a JSON config that also lists pre-install checks is given.
            foreach (string option in new[] { target, config })
                Assert.Equal((int)ResultCode.FrameworkInstallationError, Run("install", Package(p => p.DependsFrameworks = frameworks, new string[0]), "-config", option).code);

            // an embedded package that is not there
            var embedded = new SerializableTable();
            embedded.Columns.Add("PackageFile");
            embedded.Rows.Add("missing.brivetor");
            // An embedded package file that does not exist makes the install fail, and no
            // component is recorded.
            Assert.NotEqual(0, Run("install", Package(p => p.EmbeddedPackages = embedded, new string[0]), "-config", target).code);
            Assert.Null(ComponentHelper.GetInstalledComponent(name));
        }

        [Fact]
        public void StartRunsAnInstalledScript()
        {
            Install(Package());
            // A dollar sign plus the product name refers to the installed product's folder. With
            // -wait, start returns the script's exit code 3 together with its output.
            var (code, output) = Run("start", "-wait", "$" + name + "/hello.cmd", "a", "b");
            Assert.Equal(3, code);
            Assert.Contains("hello a b", output);
            // A product that is not installed gives NotInstalled.
            Assert.Equal((int)ResultCode.NotInstalled, Run("start", "$NoSuchProduct/hello.cmd").code);
        }

        [Fact]
        public void UninstallByNameRemovesFilesAndRecord()
        {
            Install(Package());
            Assert.True(File.Exists(Path.Combine(target, "hello.cmd")));

            // the target folder comes back from the component's record
            var (code, output) = Run("uninstall", name, "-silent");
            Assert.True(code == 0, output);
            Assert.False(Directory.Exists(target));
            Assert.Null(ComponentHelper.GetInstalledComponent(name));
            // A second uninstall finds no record and gives NotInstalled.
            Assert.Equal((int)ResultCode.NotInstalled, Run("uninstall", name).code);
        }

        [Fact]
        public void RepairRestoresAFile()
        {
            Install(Package());
            File.Delete(Path.Combine(target, "bin", "data.txt"));
            // Repair by name puts back the deleted file.
            var (code, output) = Run("repair", name);
            Assert.True(code == 0, output);
            Assert.True(File.Exists(Path.Combine(target, "bin", "data.txt")));
        }

        [Theory]
        [InlineData("getpostinstallupdates", "\"PostInstallUpdates\":[],\"errorCode\":0")]
        [InlineData("getaddons", "\"AddOns\":[],\"errorCode\":0")]
        [InlineData("getdependencies", "\"Dependencies\":[],\"errorCode\":0")]
        [InlineData("getpreinstallchecks", "\"PreInstallChecks\":[],\"errorCode\":0")]
        [InlineData("getcustomeula", "eula.txt\",\"errorCode\":0")]
        [InlineData("getreleasenotes", "Release Notes path not set")]
        [InlineData("gettargetdirectory", null)]
        [InlineData("getpackageproperties", "{\"Key\":\"EulafileName\",\"Value\":\"eula.txt\"}")]
        [InlineData("iscustompathrequired", "True")]
        public void GetVerbsQueryThePackage(string verb, string expected)
        {
            // Each verb is run on the package file directly. The custom path flag is set so that
            // iscustompathrequired prints True.
            var (code, output) = Run(verb, Package("chkCustomPathRequired", "True"));
            // null: the default target, the product's folder among the apps
            Assert.Contains(expected ?? Path.Combine(Constants.TalvavanApps, name) + Environment.NewLine, output);
            // Only getreleasenotes fails, with FileNotFound, because the package sets no release
            // notes path.
            Assert.Equal(verb == "getreleasenotes" ? (int)ResultCode.FileNotFound : 0, code);
        }

        [Fact]
        public void ExtractWritesFilesAndAnUninstallScript()
        {
            // With the extract install type, install refuses with BadInput, while the extract verb
            // writes the files and records no component.
            string package = Package("InstallType", Constants.ExtractInstallType);
            Assert.Equal((int)ResultCode.BadInput, Run("install", package, "-config", target).code);
            var (code, output) = Run("extract", package, "-config", target);
            Assert.True(code == 0, output);
            Assert.True(File.Exists(Path.Combine(target, "hello.cmd")));
            Assert.Null(ComponentHelper.GetInstalledComponent(name));

            // the uninstall line of the script removes the files again
            string line = File.ReadAllLines(Path.Combine(target, "Uninstall", "Uninstall.sh"))[0];
            string copy = Path.Combine(target, "Uninstall", name + ".brivetor");
            // The first line of the script uninstalls from a copy of the package kept in the
            // Uninstall folder, with both paths in single quotes.
            Assert.Equal($"brivetor uninstall '{copy}' -silent -config '{target}'", line);
            // Running that same command through Run removes the extracted files.
            Assert.Equal(0, Run("uninstall", copy, "-silent", "-config", target).code);
            Assert.False(File.Exists(Path.Combine(target, "hello.cmd")));
        }

        [Fact]
        public void LicensedPackageWithoutLicenceIsRefusedBeforeAnyFile()
        {
            string package = Package("licenseCheckRequired", "True");
            // The licence is checked before any file is written, so the target folder is never
            // created.
            Assert.Equal((int)ResultCode.LicenceError, Run("install", package, "-config", target).code);
            Assert.False(Directory.Exists(target));
            Assert.Null(ComponentHelper.GetInstalledComponent(name));
        }

        [Fact]
        public void CheckVerifiesTheLicence()
        {
            // check refuses a package that needs a licence and passes one that does not.
            Assert.Equal((int)ResultCode.LicenceError, Run("check", Package("licenseCheckRequired", "True")).code);
            Assert.Equal(0, Run("check", Package()).code);
        }

        [Theory]
        [InlineData("bogus")]
        [InlineData("install")]
        [InlineData("install", "a.brivetor", "-s", "-s")]
        [InlineData("-config")]
        public void BadCommandLineIsInvalidSyntax(params string[] args)
        {
            // The cases are an unknown verb, install with no package, a repeated -s switch, and
            // -config on its own. Each one gives InvalidSyntax and prints the usage text.
            var (code, output) = Run(args);
            Assert.Equal((int)ResultCode.InvalidSyntax, code);
            Assert.Contains("Usage: brivetor", output);
        }

        [Fact]
        public void HelpAndVersionPrint()
        {
            var (code, output) = Run("help");
            Assert.Equal(0, code);
            Assert.Contains("install <package>", output);
            (code, output) = Run("version");
            Assert.Equal(0, code);
            // version prints the assembly version of the assembly that holds clVerbs.
            Assert.Equal(typeof(clVerbs).Assembly.GetName().Version.ToString(), output.Trim());
        }
    }
}

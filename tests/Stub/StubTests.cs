/*
 * Runs the login, licence, fetch, upgrade and catalog jobs against an in-process LimeServerHost.
 * The constructor first sets aside the machine's catalog, credentials, settings, installed apps,
 * package cache and three repository packages. It then writes the catalog's packages into the temp
 * folder and starts the server on a loopback port the system chooses. Child runs find that server
 * through OBVIRO_SERVER_URL. As the tests use it, packages[0] is QPM.Core, packages[1] and [2] are
 * the older and newer tool, and packages[3] is Analyzer. Dispose stops the server, uninstalls
 * whatever a test installed, then restores the set-aside state before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JaldaTro;
using LimeServer;
using Talvavan.BRIVETOR;
using Xunit;

namespace Tests.Stub
{
    /// <summary>
    /// The jobs that reach the server, run as a user runs them against the server stand-in, which serves the
    /// packages its catalog names and writes the data folder's catalog/ and token/ as the package manager
    /// would. The folders and saved credentials it touches are put back afterwards.
    /// </summary>
    public class StubTests : IDisposable
    {
        /// <summary>
        /// AnalyzerID names the cache subfolder checked after a refused Analyzer fetch.
        /// </summary>
        const string Tool = "BRIVETOR.Tool", Analyzer = "Analyzer.Core", AnalyzerID = "6dcd0084-e905-47bf-8270-40dac8390d1c";
        readonly string dir = Directory.CreateTempSubdirectory("stubtest-").FullName;
        /// <summary>
        /// The same catalog feeds both PackageWriter and the server, so the served packages are the
        /// ones the tests compare against.
        /// </summary>
        readonly string catalog = Path.Combine(AppContext.BaseDirectory, "catalog.json");
        readonly IDisposable saved;
        readonly string url;
        readonly Dictionary<string, string> env;
        readonly string[] packages;
        LimeServerHost server;

        public StubTests()
        {
            // Set aside before the server starts, since the server writes into the data folder.
            saved = MachineState.SetAside(new[] { Path.Combine(Constants.TalvavanData, "catalog"), Path.GetDirectoryName(Constants.TokenFile), Constants.DBSettings, Path.Combine(Constants.TalvavanApps, "BRIVETOR"), Path.Combine(Constants.TalvavanApps, "Analyzer"), Constants.BRIVETORPackageCache }
                .Concat(new[] { "brivetor-tool-1.0.0", "brivetor-tool-1.1.0", "analyzer-1.0.0" }.Select(n => Path.Combine(Constants.BRIVETORPackageRepository, n + ".brivetor"))).ToArray());
            packages = PackageWriter.WriteCatalogPackages(catalog, Path.Combine(dir, "files")).ToArray();
            // Port 0 lets the system choose a free port, and the real URL is read back from the
            // server. The only accepted credentials are demo:demo.
            server = LimeServerHost.Start("http://127.0.0.1:0", new[] { "demo:demo" }, catalog, Path.Combine(dir, "files"), Constants.TalvavanData);
            url = server.Url;
            env = new Dictionary<string, string> { ["OBVIRO_SERVER_URL"] = url };
        }

        public void Dispose()
        {
            // Null-conditional because a test may already have disposed the server and set it to
            // null.
            server?.Dispose();
            // Uninstalled with -force before the machine state is put back.
            foreach (string name in new[] { Tool, Analyzer }.Where(n => ComponentHelper.GetInstalledComponent(n) != null))
                Brivetor.Run(null, "uninstall", name, "-force");
            saved.Dispose();
            Directory.Delete(dir, true);
        }

        (int code, string output) Run(params string[] args) => Brivetor.Run(env, args);

        // signed in by login alone: without the package manager's token file
        void Login()
        {
            Assert.Equal(0, Run("login", "demo", "demo").code);
            // Removing the token file leaves only the credentials saved by login.
            File.Delete(Constants.TokenFile);
        }

        [Fact]
        public void LoginSavesCredentialsAndLogoutRemovesThem()
        {
            string credentials = "*" + Constants.BRIVETORIdentity.ToLower() + ".dat";
            Login();
            Assert.Single(Directory.GetFiles(Constants.DBSettings, credentials));
            Assert.Equal(0, Run("logout").code);
            Assert.Empty(Directory.GetFiles(Constants.DBSettings, credentials));
            // After logout, a refresh can no longer sign in.
            Assert.Equal((int)ResultCode.LoginFail, Run("license", "refresh").code);
        }

        [Fact]
        public void LoginFailsOnAWrongPasswordOrWithoutServer()
        {
            Assert.Equal((int)ResultCode.LoginFail, Run("login", "demo", "wrong").code);
            // a password with no user name, and nothing on the input
            Console.SetIn(new StringReader(""));
            // With no user name and nothing on the input, the login gets no name and fails.
            Assert.Equal(ResultCode.LoginFail, LimeLogin.Login(null, "demo"));
            // Set to null so Dispose does not stop it a second time, and so the next login finds
            // no server.
            server.Dispose();
            server = null;
            Assert.Equal((int)ResultCode.NoConnection, Run("login", "demo", "demo").code);
        }

        [Fact]
        public void LicenseListsNoneAndTheServerRefusesActivation()
        {
            Login();
            // a licence folder that is not there counts as empty
            string[] Licences() => Directory.Exists(Constants.LIMELicenseRoot) ? Directory.GetFileSystemEntries(Constants.LIMELicenseRoot) : new string[0];
            // A snapshot, so the test can show that none of the licence commands changed the
            // folder.
            string[] licences = Licences();
            var (code, output) = Run("license", "-console");
            Assert.Equal((int)ResultCode.LicenseNotFound, code);
            Assert.Contains("No valid licences found", output);
            Assert.Equal((int)ResultCode.LicenseNotFound, Run("license", "print", "-verbose").code);
            Assert.Equal(0, Run("license", "refresh").code);
            (code, output) = Run("license", "activate", "Analyzer", "-console");
            Assert.Equal((int)ResultCode.LicenceError, code);
            Assert.Contains("'activate' error 501", output);
            Assert.Equal((int)ResultCode.LicenseNotFound, Run("license", "deactivate", Guid.NewGuid().ToString()).code);
            Assert.Equal(0, Run("license", "purge").code);
            Assert.Equal(licences, Licences());
        }

        [Fact]
        public void FetchDownloadsExemptComponentsAndStopsOthersAtTheLicenceCheck()
        {
            // the catalog, expired, is refreshed from the server and still holds the V2 index fetch reads
            Login();
            File.SetLastWriteTimeUtc(Constants.LinuxCatalogFile, DateTime.UtcNow.AddDays(-2));
            // Running license refreshes the expired catalog.
            Run("license");
            foreach (var (name, package) in new[] { ("QPM.Core", packages[0]), (Tool, packages[2]) })
            {
                var (code, output) = Run("fetch", name, "-console");
                Assert.True(code == 0, output);
                // The command prints the cached file's path after "   Package: ".
                string path = Regex.Match(output, "   Package: (\\S+)").Groups[1].Value;
                Assert.StartsWith(Constants.BRIVETORPackageCache, path);
                Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(path));
            }
            // Analyzer needs a licence, so the fetch fails and leaves no cache folder.
            Assert.Equal((int)ResultCode.DownloadError, Run("fetch", Analyzer).code);
            Assert.False(Directory.Exists(Path.Combine(Constants.BRIVETORPackageCache, AnalyzerID)));
        }

        [Fact]
        public void UpgradeInstallsTheNewerVersionUnlessItsPackageNeedsALicence()
        {
            // Installs the older tool package, so upgrade finds 1.1.0.
            Assert.Equal(0, Run("install", packages[1]).code);
            var (code, output) = Run("upgrade", "BRIVETOR");
            Assert.True(code == 0, output);
            Assert.Contains("v1.1.0.0 available", output);
            Assert.Equal(new Version(1, 1, 0), new Version(ComponentHelper.GetInstalledComponent(Tool).Version));
            Assert.Contains("No upgrade required", Run("upgrade", "BRIVETOR").output);

            // an older Analyzer that needed no licence; the newer one does
            string old = Path.Combine(dir, "old.json");
            // A catalog copy where Analyzer is free and at version 1.0.0 gives an older package
            // that installs without a licence.
            File.WriteAllText(old, File.ReadAllText(catalog).Replace("\"Licensed\"", "\"Free\"").Replace("2.0.0", "1.0.0"));
            Assert.Equal(0, Run("install", PackageWriter.WriteCatalogPackages(old, Path.Combine(dir, "old"))[3]).code);
            output = Run("upgrade", "Analyzer").output;
            Assert.Contains("v2.0.0.0 available", output);
            Assert.Contains("Error downloading package!", output);
            // The failed download leaves the installed 1.0.0 in place.
            Assert.Equal(new Version(1, 0, 0), new Version(ComponentHelper.GetInstalledComponent(Analyzer).Version));
        }

        [Fact]
        public void CatalogV2TestReadsTheCatalogAndDownloadsAPackage()
        {
            var test = new CatalogV2Test();
            var output = new StringWriter();
            TextWriter stdout = Console.Out;
            string setting = Environment.GetEnvironmentVariable("OBVIRO_SERVER_URL");
            Console.SetOut(output);
            // The console and the server URL are switched for in-process calls and restored in
            // finally.
            Environment.SetEnvironmentVariable("OBVIRO_SERVER_URL", url);
            try
            {
                Assert.Equal(3, test.getCatalogV2().version);
                test.printCatalogV2();
                Assert.Equal(Constants.BRIVETORToolComponentID, test.getComponentIdByName(Tool));
                Assert.Equal("Analyzer Core", test.GetComponent(Analyzer).displayName);
                Assert.Equal("BRIVETOR", test.GetProduct("8be1cb36-7bd4-11e8-b548-02d1be17a85f").name);
                Assert.Equal("1.1.0", test.GetPackage("5c1a6c47-a6a9-4101-81eb-76e5bfa1f8f9").version);
                test.downloadPackage();
            }
            finally
            {
                Console.SetOut(stdout);
                Environment.SetEnvironmentVariable("OBVIRO_SERVER_URL", setting);
            }
            Assert.Contains("SharedPackageID:440e0023-0270-43e4-b072-8bfe054e01bd", output.ToString());
            // The downloaded path is taken from the printed output and must match packages[2] byte
            // for byte.
            string file = Regex.Match(output.ToString(), "File was downloaded to (\\S+)").Groups[1].Value;
            Assert.Equal(File.ReadAllBytes(packages[2]), File.ReadAllBytes(file));
            File.Delete(file);
        }
    }
}

/*
 * Tests the credentials store and the catalog updater, with the settings store and key ring
 * redirected under a temporary root. Dispose undoes the redirection before deleting the root.
 * Credentials are saved to a .dat file whose name ends in the identity. That file is checked for
 * the secret in plain text, then loaded and deleted. The updater is checked against a missing, a
 * fresh, an aged and an unreadable catalog file.
 */
using System;
using System.IO;
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// The settings store and the key ring are pointed at a temporary folder through Constants
    /// for each test, so no test touches the machine's real folders.
    /// </summary>
    public class StoreTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory("storetests-").FullName;
        readonly IDisposable store;

        public StoreTests()
        {
            store = MachineState.Redirect(root, nameof(Constants.DBSettings), nameof(Constants.KeyRoot));
        }

        public void Dispose()
        {
            store.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public void Credentials_AreSavedProtected_LoadedAndDeleted()
        {
            Credentials.Save("identity-a", "alice", "{\"accessToken\":\"s3cret-token\"}");

            // The file is matched by its suffix only, so any prefix the store puts before the
            // identity does not matter.
            string stored = File.ReadAllText(Directory.GetFiles(Constants.DBSettings, "*identity-a.dat")[0]);
            Assert.DoesNotContain("s3cret-token", stored);
            Assert.True(Credentials.Load("identity-a", out string username, out string secret));
            Assert.Equal("alice", username);
            Assert.Equal("{\"accessToken\":\"s3cret-token\"}", secret);

            Credentials.Delete("identity-a");
            Assert.False(Credentials.Load("identity-a", out username, out secret));
        }

        [Fact]
        public void Credentials_Load_FailsForUnknownIdentityOrChangedUser()
        {
            Assert.False(Credentials.Load("identity-unknown", out _, out _));

            // The user name is the protection context: a record whose name was changed after
            // saving no longer unprotects.
            Credentials.Save("identity-b", "bob", "secret");
            string file = Directory.GetFiles(Constants.DBSettings, "*identity-b.dat")[0];
            // Only the quoted user name in the record is edited; the protected secret is left as
            // it was.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"bob\"", "\"eve\""));
            Assert.False(Credentials.Load("identity-b", out _, out _));
        }

        [Fact]
        public void CatalogUpdater_ReadsCatalog_AndExpiresWithAge()
        {
            string file = Path.Combine(root, "catalog", "catalog.json");
            // With no file at all, the updater counts as expired and holds no catalog.
            Assert.True(new CatalogUpdater(file).isExpired);
            Assert.Null(new CatalogUpdater(file).currentCatalog);

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"version\":7}");
            var fresh = new CatalogUpdater(file);
            Assert.False(fresh.isExpired);
            Assert.Equal(7, fresh.currentCatalog.version);

            // The write time is set one minute past CatalogExpiredMinutes. With a 60-minute limit,
            // for example, the file appears written 61 minutes ago and so is past the limit.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-Constants.CatalogExpiredMinutes - 1));
            Assert.True(new CatalogUpdater(file).isExpired);

            // Content that is not JSON gives a null catalog.
            File.WriteAllText(file, "not json");
            Assert.Null(new CatalogUpdater(file).currentCatalog);
        }
    }
}

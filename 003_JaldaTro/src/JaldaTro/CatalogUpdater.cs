using System;
using System.IO;
using System.Threading.Tasks;
using JaldaTro.BRIVETORCatalog;

namespace JaldaTro
{
    /// <summary>
    /// Keeps the catalog file: reads it as JSON, tells whether it is older than
    /// Constants.CatalogExpiredMinutes, and replaces it from the server when the server's catalog
    /// version or user differs from the file's.
    /// </summary>
    public class CatalogUpdater
    {
        private Session session;
        private string catalogFile;

        /// <summary>
        /// Null when the file is missing or unreadable.
        /// </summary>
        public Catalog currentCatalog { get; private set; }

        /// <summary>
        /// Age is taken from the file's last write, which CheckForUpdate renews; a missing file is
        /// expired.
        /// </summary>
        public bool isExpired
        {
            get
            {
                return !File.Exists(catalogFile) || (DateTime.UtcNow - File.GetLastWriteTimeUtc(catalogFile)).TotalMinutes > Constants.CatalogExpiredMinutes;
            }
        }

        public CatalogUpdater(string catalogFile)
        {
            this.catalogFile = catalogFile;
            if (File.Exists(catalogFile))
                currentCatalog = Json.Deserialize<Catalog>(File.ReadAllText(catalogFile), "yyyy-MM-dd HH:mm:ss.f");
        }

        public CatalogUpdater(Session session, string catalogFile) : this(catalogFile)
        {
            this.session = session;
        }

        /// <summary>
        /// Downloads the user's catalog unless the file already holds the server's version for
        /// the signed-in user; either way the file's age starts again. A failed download keeps the
        /// current catalog.
        /// </summary>
        public void CheckForUpdate()
        {
            try
            {
                int version = Task.Run(async () => { return await session.GetCatalogVersion(); }).Result;
                if (version != 0 && currentCatalog != null && currentCatalog.version == version &&
                    string.Equals(currentCatalog.userDetails?.username, session.mTokens?.username, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Log("Catalog version {0} is current", version);
                    File.SetLastWriteTimeUtc(catalogFile, DateTime.UtcNow);
                    return;
                }

                // The server's text is saved as it came: on Linux the same file is also read as the V2
                // index (CatalogV2Parser), whose fields Catalog does not hold.
                SessionResponse response = Task.Run(async () => { return await session.SendGetRequest("catalog"); }).Result;
                Catalog catalog = response != null && response.IsValidResponse ? Json.Deserialize<Catalog>(response.respStr, "yyyy-MM-dd HH:mm:ss.f") : null;
                if (catalog == null)
                {
                    Logger.LogError("Failed to download catalog");
                    return;
                }

                currentCatalog = catalog;
                Directory.CreateDirectory(Path.GetDirectoryName(catalogFile));
                File.WriteAllText(catalogFile, response.respStr);
                Logger.Log("Catalog updated to version {0}", catalog.version);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception updating catalog {0}", catalogFile);
            }
        }
    }
}

/*
 * Keeps one catalog in the static _currCatalog and gets package files for components.
 * GetOfflineCatalog reads the local catalog file, and GetCatalog logs in and updates it from the
 * server when it is missing or expired. GetPackage looks in a cache folder laid out as
 * componentGUID/tokenId before calling DownloadServerPackage. That method checks the license,
 * downloads to a temp file from a signed URL, tries a backup URL with an access token if needed,
 * and moves the file into place after path checks. On Windows, CheckLicense and
 * DownloadServerPackage read _currCatalog, so a catalog must be loaded first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using JaldaTro.BRIVETORCatalog;
using System.IO.Compression;
using JaldaTro.BRIVETORCatalogV2;
using System.Net.Http.Headers;
using JalreRio.Net;
namespace JaldaTro
{
    public static class Downloader
    {
        #region Accelerated catalog access

        /// <summary>
        /// Shared by all methods below; null means no catalog is loaded yet.
        /// </summary>
        static Catalog _currCatalog;

        // get last catalog downloaded from server w/o login
        public static Catalog GetOfflineCatalog(bool loadExpiredCatalog = false, bool reload = false)
        {
            // A cached catalog is returned as is unless reload is set, even if it has expired
            // since it was loaded.
            if (_currCatalog != null && !reload)
            {
                return _currCatalog;
            }

            CatalogUpdater c = new CatalogUpdater(Platform.isWindows ? Constants.QPMCatalog : Constants.LinuxCatalogFile);

            if (!loadExpiredCatalog && c != null && c.isExpired)
            {
                // An expired catalog is not cached here, so the next call reads the file again
                // instead of returning null from memory.
                _currCatalog = null;
            }
            else
            {
                _currCatalog = c?.currentCatalog;
            }

            return _currCatalog;
        }

        // Return catalog - cached or new download if older than 24h
        public static Catalog GetCatalog(bool tryOnline = false, bool silent = false, bool fallBackToCache = false)
        {
            // Once a catalog is cached, tryOnline has no effect and the cached one is returned.
            if (_currCatalog == null)
            {
                // With tryOnline the local file is not read, so c is null and the condition below
                // is always true.
                CatalogUpdater c = tryOnline ? null : new CatalogUpdater(Platform.isWindows ? Constants.QPMCatalog : Constants.LinuxCatalogFile);
                if (tryOnline || c?.currentCatalog == null || c.isExpired)
                {
                    if (LimeLogin.CheckLogin(false, silent) != ResultCode.OK)
                    {
                        if (fallBackToCache)
                        {
                            Logger.LogWarning("Check login failed so trying to fall back to cached catalog. Please login using brivetor login <username> <password> command or via QPM UI");
                            // The cached file is read again and returned even if it has expired,
                            // but it is not stored in _currCatalog.
                            c = new CatalogUpdater(Platform.isWindows ? Constants.QPMCatalog : Constants.LinuxCatalogFile);
                            return c?.currentCatalog;
                        }

                        return null;
                    }

                    if (!silent)
                    {
                        Logger.Log("Updating catalog...");
                    }
                    //get catalog from server only if older than 1day
                    c = new CatalogUpdater(LimeLogin.CurrentSession, (Platform.isWindows) ? Constants.QPMCatalog : Constants.LinuxCatalogFile);
                    c.CheckForUpdate();
                }
                _currCatalog = c.currentCatalog;
            }
            return _currCatalog;
        }

        #endregion

        #region Downloads

        /// <summary>
        /// Get package from cache or download it from server
        /// </summary>
        /// <param name="ComponentGUID">Component the package belongs to</param>
        /// <param name="package">Package description</param>
        /// <param name="cacheOnly">Specify if only the cache is to be used</param>
        /// <returns>Path to package file</returns>
        public static string GetPackage(string ComponentGUID, PackageFile package, bool cacheOnly = false)
        {
            // The expected file size is passed so a partial or stale cached file is not accepted;
            // with cacheOnly a cache miss returns null.
            string usePackage = GetCachedPackage(package.tokenId, ComponentGUID, package.filesize);
            if (!cacheOnly && usePackage == null)
            {
                usePackage = DownloadServerPackage(package, ComponentGUID);
            }
            return usePackage;
        }
        // checks if package exists with matching size; returns filePath if found else null
        public static string GetCachedPackage(string fToken, string componentGUID, long size = -1)
        {
            string cacheDir = Path.Combine(Constants.BRIVETORPackageCache, componentGUID, fToken);
            if (Directory.Exists(cacheDir))
            {
                // Only the first .brivetor or .exe file in the token directory is looked at. If its
                // size differs, null is returned even when other files exist.
                List<string> cachedPackages = Directory.GetFiles(cacheDir, "*.*").Where(s => s.EndsWith(".brivetor") || s.EndsWith(".exe")).ToList();
                if (cachedPackages.Count > 0)
                {
                    FileInfo fInfo = new FileInfo(cachedPackages[0]);
                    // With the default size of -1, any file length is accepted.
                    if (size == -1 || fInfo.Length == size)
                    {
                        return cachedPackages[0];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Check is client has license to use product
        /// </summary>
        public static Boolean CheckLicense(string componentGUID)
        {
            List<ProductFeature> productFeatures;
            if (Platform.isWindows)
            {
                // The Windows path needs a catalog loaded by GetCatalog or GetOfflineCatalog;
                // without one the license is treated as missing.
                if (_currCatalog == null)
                {
                    return false;
                }

                Component component = _currCatalog.GetComponentFromId(componentGUID);
                if (component == null)
                {
                    return false;
                }
                productFeatures = _currCatalog.GetDependentProductFeatures(component.name);
            }
            else
            {
                // v2 catalog
                productFeatures = CatalogV2Parser.GetDependentProductFeatures(componentGUID);
            }

            // Returns true at the first feature that passes, logging each failure before it; an
            // empty feature list gives false.
            foreach (ProductFeature productFeature in productFeatures)
            {
                LimeReturnCode returnCode = Lime.LicenseCheck(productFeature.productId, productFeature.featureId);
                if (returnCode == LimeReturnCode.SUCCESS)
                {
                    Logger.Log($"Valid license found for product {productFeature.productName}, feature {productFeature.featureName}");
                    return true;
                }
                else
                {
                    Logger.LogError("License check for productID: {0} and featureID: {1} failed on machine {2}",
                        productFeature.productName, productFeature.featureName, Lime.ComputerKey);
                }
            }
            return false;
        }
        public static string DownloadServerPackage(PackageFile package, string componentGUID, bool addToCache = true, bool isInteractive = false)
        {
            if (Platform.isWindows)
            {
                // Takes the first product with any feature listing this component; on Windows only
                // "Freemium" products get a license check.
                Product product = _currCatalog.products.Where(p => p.features.Any(f => f.components.Any(c => c.Equals(componentGUID)))).FirstOrDefault();
                if (product.productType.Equals("Freemium"))
                {
                    if (!CheckLicense(componentGUID))
                    {
                        Logger.Log("Licence check failed");
                        return null;
                    }
                }
            }
            else
            {
                // On other platforms every component except these two must pass the license check.
                if (componentGUID != Constants.QPMComponentID && componentGUID != Constants.BRIVETORToolComponentID)
                {
                    if (!CheckLicense(componentGUID))
                    {
                        Logger.Log("Licence check failed");
                        return null;
                    }
                }
            }
            // GetTempFileName creates an empty file that the download writes into; the finally
            // block deletes it.
            string tempFile = Path.GetTempFileName();
            string targetDir = Path.Combine(Constants.BRIVETORPackageCache, componentGUID, package.tokenId);

            try
            {
                if (LimeLogin.CheckLogin(false) != ResultCode.OK)
                {
                    return null;
                }

                // Rounds the size up to whole KB for the log, e.g. filesize 5000: 5000 >> 10 = 4,
                // plus 1 gives " [5 KB]".
                string size = package.filesize > 0 ? " [" + ((package.filesize >> 10) + 1) + " KB]" : "";
                Logger.Log("  Downloading package" + size + ": " + package.filename + " from cloudfront URL");
                Session session = LimeLogin.CurrentSession;

                string url = Task.Run(() => session.GetSignedURL(package.tokenId, true)).Result;

                Stopwatch sw = Stopwatch.StartNew();
                // try cloudfront url first
                if (isInteractive || !Network.Download(url, tempFile, null))
                {
                    Logger.Log("  Using backup download link - vordel URL");

                    // also get the access token
                    string accessToken = session.GetAccessToken();
                    url = Task.Run(() => session.GetSignedURL(package.tokenId, false)).Result;
                    // Restarts timing so the logged rate covers only the backup download.
                    sw.Restart();
                    if (!Network.Download(url, tempFile, accessToken))
                    {
                        Logger.Log("  Error downloading file!");
                        return null;
                    }
                }
                sw.Stop();
                FileInfo fInfo = new FileInfo(tempFile);
                // Rate is KB over seconds, e.g. 2,097,152 bytes is 2048 KB in 3999 ms:
                // (3999+1)/1000 = 4.0 s, so 512.00 KB/sec; the +1 avoids dividing by zero.
                Logger.Log(String.Format("  Downloaded in {0}, {1:f2} KB/sec", sw.Elapsed.ToString("mm\\:ss"), (package.filesize >> 10) / ((sw.ElapsedMilliseconds + 1) / 1000.0)));

                string resFile = null;
                if (string.IsNullOrEmpty(package.filename))
                {
                    Logger.LogError(" Package filename is null!");
                    return null;
                }
                if (addToCache)
                {
                    if (string.IsNullOrEmpty(targetDir))
                    {
                        Logger.LogError(" targetDir path is null!");
                        return null;
                    }
                    // componentGUID and tokenId come from outside and could contain ".." parts, so
                    // the folder must resolve under the package cache.
                    if (!IsInsideDirectory(Constants.BRIVETORPackageCache, targetDir))
                    {
                        Logger.LogError(" targetDir path is outside the package cache!");
                        return null;
                    }
                    resFile = Path.Combine(targetDir, package.filename);
                    // package.filename could contain separators or "..", so the final file must
                    // resolve directly under targetDir.
                    if (!IsInsideDirectory(targetDir, resFile))
                    {
                        Logger.LogError(" Package filename is invalid!");
                        return null;
                    }
                    Directory.CreateDirectory(targetDir);
                }
                else
                {
                    if (string.IsNullOrEmpty(tempFile))
                    {
                        Logger.LogError(" tempFile path is null!");
                        return null;
                    }
                    // Without caching, the file is renamed next to the temp file in the system
                    // temp folder and the caller gets that path.
                    string tempDir = Path.GetDirectoryName(tempFile);
                    resFile = Path.Combine(tempDir, package.filename);
                    if (!IsInsideDirectory(tempDir, resFile))
                    {
                        Logger.LogError(" Package filename is invalid!");
                        return null;
                    }
                }
                // An earlier file with the same name is removed so File.Move does not fail on an
                // existing target.
                if (File.Exists(resFile))
                {
                    File.Delete(resFile);
                }
                File.Move(tempFile, resFile);

                return resFile;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed URL request, is logged and leads to the null
                // return below.
                Logger.Log(ex, "DownloadServerPackage Exception");
            }
            finally
            {
                // After a successful move the temp path no longer exists; any error while deleting
                // is ignored so it cannot replace the result.
                try { File.Delete(tempFile); }
                catch { }
            }
            return null;
        }

        // checks that path resolves to a location below baseDir
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // The trailing separator stops a sibling such as "cache2" from matching "cache"; e.g.
            // "cache\..\x" resolves outside the base and fails.
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Case is ignored on Windows, where the file system ignores it, and matched exactly
            // elsewhere.
            return fullPath.StartsWith(fullBase, Platform.isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Talvavan.BRIVETOR;

namespace JaldaTro
{
    using static Constants;

    /// <summary>
    /// DataMember has no Name on these types, so property names are the wire names; renaming a
    /// property changes the contract.
    /// </summary>
    [DataContract]
    public class CatalogVersion
    {
        [DataMember]
        public string lastChanged { get; set; }
        [DataMember]
        public int version { get; set; }
    }

    //request
    public class EntitlementRequest
    {
        public string messageType { get; set; }
        public EntitlementRequestPayload messagePayload { get; set; }
        public EntitlementRequest(string type, string time, string user)
        {
            messageType = type;
            messagePayload = new EntitlementRequestPayload(time, user);
        }
    }

    public class EntitlementRequestPayload
    {
        public string clientTimeUTC { get; set; }
        public string userId { get; set; }
        public EntitlementRequestPayload(string time, string user)
        {
            clientTimeUTC = time;
            userId = user;
        }
    }

    //response
    [DataContract]
    public class EntitlementResponse
    {
        [DataMember]
        public string messageType { get; set; }
        [DataMember]
        public EntitlementResponsePayload messagePayload { get; set; }
    }

    [DataContract]
    public class EntitlementResponsePayload
    {
        [DataMember]
        public string serverTimeUTC { get; set; }
        [DataMember]
        public List<Entitlement> products { get; set; }
    }

    [DataContract]
    public class Entitlement
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public List<EntitlementLicenseGroup> licensegroups { get; set; }

        public Entitlement(string i, List<EntitlementLicenseGroup> g)
        {
            id = i;
            licensegroups = g;
        }

    }

    [DataContract]
    public class EntitlementLicenseGroup
    {
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string licenseType { get; set; }
        [DataMember]
        public List<JalreRio.Net.LicenseFeature> features { get; set; }
    }

    [DataContract]
    public class OAuthToken
    {
        [DataMember]
        public string access_token { get; set; }
        [DataMember]
        public string refresh_token { get; set; }
    }



    /// <summary>
    /// Best-effort removal of leftovers from older installs; each method logs failures instead of
    /// throwing.
    /// </summary>
    public static class Cleanup
    {
        private static string QPACKAGEMANAGER = "QPackageManager";
        private static string QIKMANAGER = "BRIVETORManager";

        /// <summary>
        /// Deletes cached .brivetor and .exe packages outside the public repository that no installed
        /// component references; maxAgeDays of 0 or less disables the age check.
        /// </summary>
        public static void CleanupCacheFolder(int maxAgeDays = 14, bool keepLastVersion = true)
        {
            try
            {

                //QPackage cache folder (not public folder!)

                //find all QPackage cache files (not files in the public..)
                List<string> cacheFileNames = Directory.GetFiles(Constants.BRIVETORPackageCacheLegacy, "*.brivetor", SearchOption.AllDirectories).ToList();
                // Both extensions are searched in every subfolder of the legacy cache.
                cacheFileNames.AddRange(Directory.GetFiles(Constants.BRIVETORPackageCacheLegacy, "*.exe", SearchOption.AllDirectories).ToList());

                //filter out all QPackage cache files in the public repository..
                List<string> delFileNames = cacheFileNames.Where(f => !f.StartsWith(Constants.BRIVETORPackageRepository, System.StringComparison.CurrentCultureIgnoreCase)).ToList();


                //get all installed BRIVETORComponents & files in-use...
                List<BRIVETORComponent> compInstalled = ComponentHelper.GetInstalledComponents();
                // Package files of installed components are never deleted; the match below ignores
                // case.
                List<string> filesInUse = compInstalled.Select(p => p.packageFile).ToList();

                //we also do not want to delete files recorded in uninstall log files...
                filesInUse.AddRange(GetUninstallPackageFiles(BRIVETORPackageCacheLegacy));


                //make sure they're unique
                filesInUse = filesInUse.Distinct().ToList();

                //exclude files in use from list of files eligible to be deleted
                //convert from List<string> to List<FileInfo>
                List<FileInfo> delFilesList = delFileNames.Where(f => !filesInUse.Contains(f, System.StringComparer.InvariantCultureIgnoreCase)).Select(f => new FileInfo(f)).ToList();


                //if configured, always keep the latest version of a package
                if (keepLastVersion)
                {
                    //get the newest file for each product and release type
                    //we don't store version number in the path...need to work with .LastWriteTime
                    List<FileInfo> newest = delFilesList.GroupBy(x => Path.GetDirectoryName(x.DirectoryName),
                       (key, g) => g.OrderByDescending(e => e.LastWriteTime).First()).ToList();

                    //Now, exclude the newest files...but make sure you don't exclude files at the root cache folder
                    delFilesList = delFilesList.Where(f => f.DirectoryName.Equals(Constants.BRIVETORPackageCacheLegacy, System.StringComparison.InvariantCultureIgnoreCase) || !(newest.Contains(f))).ToList();
                }

                //if configured, delete failes based on age...
                DateTime now = DateTime.Now;
                
                // Runs after the newest-per-folder exclusion, so a kept newest file stays even
                // when older than maxAgeDays.
                if (maxAgeDays > 0)
                {
                    // Strictly older than the limit: with 14 days, a file 14.5 days old goes, one
                    // exactly 14.0 days old stays.
                    delFilesList = delFilesList.Where(f => (now - f.LastWriteTime).TotalDays > maxAgeDays).ToList();
                }


                long deletedSize = 0;
                int fileCount = 0;
                foreach (FileInfo file in delFilesList)
                {
                    Logger.Log("Cleanup: Deleting unreferenced BRIVETOR package: " + file.FullName);
                    try
                    {
                        // A failed delete is skipped silently and not counted. The length is
                        // read first, since the deleted file has none.
                        long length = file.Length;
                        File.Delete(file.FullName);
                        deletedSize += length;
                        fileCount++;

                        if (!file.DirectoryName.Equals(Constants.BRIVETORPackageCacheLegacy, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            //assumes all cache files/folders other than top-level "BRIVETOR" folder are in-scope for the deletion...
                            if (Directory.GetFileSystemEntries(file.DirectoryName).Length == 0)
                            {
                                // Remove the folder once its last file is gone; non-empty folders
                                // stay.
                                Directory.Delete(file.DirectoryName);
                            }
                        }
                    }
                    catch { }
                }
                // Bytes to MB by shifting 20 bits, e.g. 5,242,880 >> 20 = 5; totals under 1 MB
                // show 0.
                Logger.Log(string.Format("Cleanup: Deleted {0} unreferenced BRIVETOR packages ({1} MB)", fileCount, deletedSize >> 20));
            }
            catch (System.Exception ex)
            {
                // Errors before the delete loop abort the run without deleting anything.
                Logger.Log(ex, "Exception cleaning up unreferenced packages");
            }
        }

        /// <summary>
        /// Removes top-level BRIVETOR_* folders in the temp path with all their contents; maxAgeDays of
        /// 0 or less removes them regardless of age.
        /// </summary>
        public static void CleanupTEMPFolder(int maxAgeDays = 2)
        {
            try
            {
                DirectoryInfo tempFolder = new DirectoryInfo(Path.GetTempPath());
                var delDirList = tempFolder.GetDirectories("BRIVETOR_*", SearchOption.TopDirectoryOnly).ToList();

                //if configured, delete folders based on age...
                if (maxAgeDays > 0)
                {
                    DateTime now = DateTime.Now;
                    delDirList = delDirList.Where(d => (now - d.LastWriteTime).TotalDays > maxAgeDays).ToList();
                }

                int folderCount = 0;
                foreach (DirectoryInfo dir in delDirList)
                {
                    Logger.Log("Cleanup: Deleting TEMP folder: " + dir.FullName);
                    try
                    {
                        // A folder still in use fails to delete and is skipped uncounted.
                        Directory.Delete(dir.FullName, true);
                        folderCount++;
                    }
                    catch { }
                }
                Logger.Log(string.Format("Cleanup: Deleted {0} TEMP BRIVETOR folders", folderCount));
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "Exception cleaning up TEMP folders");
            }
        }

        /// <summary>
        /// Two phases: offline request and response zips under path, only when enabled, then
        /// pending request and response folders, which are cleaned regardless of the flag.
        /// </summary>
        public static void CleanupOfflineLicenseFiles(bool isOfflineProcessingEnabled, string path)
        {
            try
            {
                //PUBLIC
                //Common App Data is used for files the app doesn't want the user modifying, such as programs, templates, or configuration data.
                //Common Documents is used for settings that the user can edit that are applicable to all users, such as sample user data, scores, and so forth.
                int fileCount = 0;

                if (isOfflineProcessingEnabled && Directory.Exists(path))
                {
                    //get LIME req (.zip) and resp (.zip) offline files in public folder for current PC/user
                    List<string> limeOfflineFiles = Directory.GetFiles(path, limeReqZip + "*.zip", SearchOption.AllDirectories).ToList();
                    limeOfflineFiles.AddRange(Directory.GetFiles(path, limeRespZip + "*.zip", SearchOption.AllDirectories).ToList());

                    //convert from List<string> to List<FileInfo>
                    List<FileInfo> delGetFilesList = limeOfflineFiles.Select(f => new FileInfo(f)).ToList();

                    //if configured, delete failes based on age...
                    if (OfflineRequestMaxDaysAged > 0)
                    {
                        DateTime now = DateTime.Now;
                        // The age limit comes from Constants, not a parameter; 0 or less deletes
                        // every matching file.
                        delGetFilesList = delGetFilesList.Where(d => (now - d.LastWriteTime).TotalDays > OfflineRequestMaxDaysAged).ToList();
                    }

                    foreach (FileInfo file in delGetFilesList)
                    {
                        Logger.Log("Cleanup: Deleting offline req/resp file: " + file.FullName);
                        try
                        {
                            // Unlike the other loops, failures here are logged per file.
                            File.Delete(file.FullName);
                            fileCount++;
                        }
                        catch (System.Exception e) { Logger.LogException(e,"Exception deleting " + file.FullName); }
                    }

                    Logger.Log(string.Format("Cleanup: Deleted {0} offline req/resp files",fileCount));
                    
                }


                //PROGRAM DATA
                //Local Application Data
                //Common Application Data\Lime\<pid>  <-- when BRIVETOR gets run as NT SERVICE
                //User Profile Instance\Local Application Data\Lime\<pid>  <-- when BRIVETOR gets run as FAT CLIENT

                //delete .req/.resp folder under LIMEPendingReq and LIMEPendingResp...
                List<DirectoryInfo> delGetDirsList = new List<DirectoryInfo>();
                DirectoryInfo limePendingReq = new DirectoryInfo(Constants.LIMEPendingReq);
                if (limePendingReq != null && limePendingReq.Exists)
                {
                    // Only direct subfolders are collected; each is deleted recursively below.
                    delGetDirsList.AddRange(limePendingReq.GetDirectories("*", SearchOption.TopDirectoryOnly).ToList());
                }

                DirectoryInfo limePendingResp = new DirectoryInfo(Constants.LIMEPendingResp);
                if (limePendingResp != null && limePendingResp.Exists)
                {
                    delGetDirsList.AddRange(limePendingResp.GetDirectories("*", SearchOption.TopDirectoryOnly).ToList());
                }

                //if configured, delete failes based on age...
                if (OfflineRequestMaxDaysAged > 0)
                {
                    DateTime now = DateTime.Now;
                    delGetDirsList = delGetDirsList.Where(d => (now - d.LastWriteTime).TotalDays > OfflineRequestMaxDaysAged).ToList();
                }

                //ok to delete
                fileCount = 0;
                // Count restarts so the last log line reports folders only.
                foreach (DirectoryInfo dir in delGetDirsList)
                {
                    Logger.Log("Cleanup: Deleting temp offline license folder: " + dir.FullName);
                    try
                    {
                        Directory.Delete(dir.FullName, true);
                        fileCount++;
                    }
                    catch { }
                }
                Logger.Log(string.Format("Cleanup: Deleted {0} temp offline license folders", fileCount));
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "Exception cleaning up offline license files");
            }
        }


        /// <summary>
        /// Kills every QPackageManager or BRIVETORManager process, the current one included if it has
        /// either name; the first failure stops the loop and returns false.
        /// </summary>
        public static bool KillOldManager()
        {
            try
            {
                foreach (var clsProcess in Process.GetProcesses().Where(pr => pr.ProcessName == QPACKAGEMANAGER || pr.ProcessName == QIKMANAGER))
                {
                    clsProcess.Kill();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "KillOldManager");
                return false;
            }

            return true;

        }
        public static bool CleanLimeRoot()
        {
            try
            {
                // Empties the licence root but keeps the folder itself; a missing folder counts as
                // success.
                if (Directory.Exists(Constants.LIMELicenseRoot))
                {
                    Logger.Log("Delete the Lime folder");
                    DirectoryInfo di = new DirectoryInfo(Constants.LIMELicenseRoot);
                    //->delete all the files under the folder
                    foreach (FileInfo file in di.GetFiles())
                        file.Delete();

                    //->delete all subfolders
                    foreach (DirectoryInfo subDirectory in di.GetDirectories())
                        subDirectory.Delete(true);
                }
                
            }
            catch (System.Exception e)
            {
                // A failure part-way leaves the remaining entries in place and returns false.
                Logger.Log(string.Format("Exception occurred: {0}", e.Message));
                return false;
            }

            return true;
        }

        public static bool CleanBRIVETORPackageRegistry()
        {
            //Delete BRIVETORPackageRegistry from HKLM. (Keep BRIVETORManagerRegistry info)
            try
            {
                //delete any BRIVETOR package registry entries...
                //Note that these are stored HKLM!!
                RegistryHelper.HKLMdeleteSubKey("", BRIVETORRegistryPackages, true);
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "CleanBRIVETORPackageRegistry");
                return false;
            }

            return true;
        }


        /// <summary>
        /// We've moved all of the shortcut locations around...remove all of the old ones, if present...
        /// </summary>
        public static bool CleanShortcuts()
        {
            try
            {
                string[] desktopShortcutLocations = new string[]
                {
                 OSEnvironment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, X86RedirectMode.x64),          //Desktop
                 OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64),    //Public Desktop
                 Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.StartMenu, X86RedirectMode.x64),"BRIVETOR"),     //user start menu
                 Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu, X86RedirectMode.x64),"BRIVETOR"), //public start menu
                 OSEnvironment.GetFolderPath(Environment.SpecialFolder.Startup, X86RedirectMode.x64),
                 OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonStartup, X86RedirectMode.x64)
                };

                Logger.Log("Deleting old desktop/registry/startup BRIVETORManager shortcuts");
                // Each delete has its own catch so one bad location doesn't stop the rest;
                // File.Delete does nothing for a missing file.
                foreach (string path in desktopShortcutLocations)
                {
                    try { File.Delete(Path.Combine(path, QIKMANAGER + ".lnk")); } catch { }
                    try { File.Delete(Path.Combine(path, QPACKAGEMANAGER + ".lnk")); } catch { }
                }

                //remove old run-at-startup registry
                RegistryHelper.HKLMdeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", QPACKAGEMANAGER);
                // Both names are removed from both the HKLM and HKCU Run keys; a registry failure
                // returns false after the shortcuts are already gone.
                RegistryHelper.HKLMdeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", QIKMANAGER);
                RegistryHelper.HKCUdeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", QPACKAGEMANAGER);
                RegistryHelper.HKCUdeleteValue("Software\\Microsoft\\Windows\\CurrentVersion\\Run", QIKMANAGER);
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "Cleanup.CleanShortcuts");
                return false;
            }

            return true;
        }


        public static bool CleanOldBRIVETORManager()
        {
            //only do this when we are processing code from MSIX BRIVETORPackageManager location!!
            try
            {
                string BRIVETORLocation = Util.GetBRIVETORExeInstallationPath(QIKMANAGER + ".exe", false);
                if (BRIVETORLocation != null)
                {
                    // If this delete throws, the QPackageManager executable below is not
                    // attempted.
                    System.IO.File.Delete(BRIVETORLocation);
                }

                BRIVETORLocation = Util.GetBRIVETORExeInstallationPath(QPACKAGEMANAGER + ".exe", false);
                if (BRIVETORLocation != null)
                {
                    System.IO.File.Delete(BRIVETORLocation);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex, "CleanOldBRIVETORManager");
                return false;
            }

            return true;
        }

        private static List<string> GetUninstallPackageFiles(string path)
        {
            return new List<string>();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace JaldaTro
{
    public static class Constants
    {
        public static string BRIVETORInstallationPath
        {
            get
            {
                if (Platform.isWindows)
                    return Util.GetBRIVETORExeInstallationPath("brivetor.exe", false);
                else
                    return Util.GetBRIVETORExeInstallationPath("brivetor", false);
            }
        }

        public static string BRIVETORMakeInstallPath
        {
            get
            {
                string brivetorPath = ComponentHelper.GetComponentFolder(BRIVETORPublisherComponentID);
                if (brivetorPath != null)
                    return System.IO.Path.Combine(brivetorPath, "BRIVETORMake.exe");

                return null;
            }
        }

        public const int DEFAULT_UMASK = 0b001011;

        public enum ReleaseBranch
        {
            Staging = 0,
            Beta = 1,
            Production = 2
        }
        public enum componentInstallOptions
        {
            Always = 0,
            IfNeeded = 1,
            CheckOnly = 2
        }

        static string TalvavanDir = Platform.isWindows ? "Talvavan" : "obviro";
        static string CommonAppData = OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, X86RedirectMode.x64);
        internal static string TalvavanDataRoot = System.IO.Path.Combine(CommonAppData, TalvavanDir);
        public static string TalvavanData = Platform.isWindows ? TalvavanDataRoot : System.IO.Path.Combine(TalvavanDataRoot, "data");
        public static string BRIVETORData = System.IO.Path.Combine(TalvavanData, "brivetor");
        public static string TokenFile = System.IO.Path.Combine(Constants.TalvavanData, "token", "token.txt");
        public static string LinuxCatalogFile = System.IO.Path.Combine(Constants.TalvavanData, "catalog", "catalog.json");

        internal static string BRIVETORTempRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), TalvavanDir);
        internal static string BRIVETORVarTempRoot = Platform.isWindows ? BRIVETORTempRoot : "/var/tmp/obviro";
        public static string BRIVETORTemp = System.IO.Path.Combine(Constants.BRIVETORTempRoot, "brivetor");
        public static string BRIVETORVarTemp = System.IO.Path.Combine(Constants.BRIVETORVarTempRoot, "brivetor");
        public static string BRIVETORLogs = System.IO.Path.Combine(BRIVETORVarTemp, "logs");
        public static string BRIVETORMakeLogs = System.IO.Path.Combine(Constants.BRIVETORVarTempRoot, "qikmake", "logs");
        public static string BRIVETORPackageCache = System.IO.Path.Combine(BRIVETORVarTemp, "cache");
        public static string BRIVETORPackageCacheLegacy = BRIVETORData;
        public static string QPMCLILogs = System.IO.Path.Combine(Constants.BRIVETORVarTempRoot, "qpmcli", "logs");
        public static string BRIVETORInstallConfig = "installConfig.json";

        public static string BRIVETORPackageRepository = System.IO.Path.Combine(Constants.BRIVETORData, "packages");
        public static string DBComponents = System.IO.Path.Combine(Constants.BRIVETORData, "components");
        public static string DBSettings = System.IO.Path.Combine(Constants.BRIVETORData, "settings");
        public static string KeyRoot = System.IO.Path.Combine(Constants.BRIVETORData, "keys");

        public static bool ForceFilesystemDB = false;

        public static string BRIVETORBinaries = System.IO.Path.Combine(CommonAppData, TalvavanDir, "bin");
        public static string TalvavanAppDir = Platform.isLinux ? "obviro" : "Talvavan";
        public static string TalvavanApps = System.IO.Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.ProgramFiles, X86RedirectMode.x64), TalvavanAppDir);
        public static string TalvavanAppSupport = System.IO.Path.Combine(OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles, X86RedirectMode.x64), TalvavanAppDir);

        // LIME Directories
        public static string LIMELicenseRoot = System.IO.Path.Combine(Constants.TalvavanData, "lime"); // Folder containing all the component's license files
        public static string LIMEPendingReq = System.IO.Path.Combine(Constants.BRIVETORData, "requests"); // Folder containing offline license request awaiting LPF/LIME server
        public static string LIMEPendingResp = System.IO.Path.Combine(Constants.BRIVETORData, "responses"); // Folder containing offline license response awaiting to be processed by client
        public static string LIMEVerifyMarker = System.IO.Path.Combine(Constants.BRIVETORData, "limeverify.chk"); // Tag file used to track time of last license verify event

        public static string QPMCatalogPath = System.IO.Path.Combine(Constants.BRIVETORData, "catalog");
        public static string QPMCatalogFileName = "catalog.dat";
        public static string QPMCatalog = System.IO.Path.Combine(Constants.QPMCatalogPath, Constants.QPMCatalogFileName);

        //Registry Directories
        public static string OBVIRORegistryRoot = @"Software\Talvavan";
        public static string BRIVETORRegistryRoot = @"Software\Talvavan\BRIVETOR";
        public static string BRIVETORRegistrySettings = BRIVETORRegistryRoot + @"\Settings";
        public static string BRIVETORRegistryProducts = BRIVETORRegistryRoot + @"\Products";
        public static string BRIVETORRegistryComponents = BRIVETORRegistryRoot + @"\Components";
        public static string BRIVETORRegistryPackages = BRIVETORRegistryRoot + @"\Packages";
        public static string BRIVETORRegistryDependencies = BRIVETORRegistryRoot + @"\Dependencies";
        public static string BRIVETORRegistryLicenses = BRIVETORRegistryRoot + @"\Licenses";

        public static string QPMComponentID = "d7863c84-f145-4143-9ac7-9525a3d76da1";
        public static string BRIVETORPublisherComponentID = "0991c2cf-7d72-4b5e-979c-d169a994e8a9";
        public static string BRIVETORToolComponentID = "a0c80386-aa20-11e8-b548-02d1be17a85f";
        public static string QPMComponentName = "QPM.Core";

        public static int InstallTimeoutMinutes = 10;
        public static int UninstallTimeoutMinutes = 10;
        public static int NoTimeout = -1;
        public static int ServiceCallTimeoutMinutes = 120;
        public static int ServiceCallMaxMessageSize = 1024 * 1024 * 4; // 4MB

#if BRIVETOR_DEBUG
        public static string BRIVETORApiUrl = "";
        public static string LIMEApiUrl = "";
#elif BRIVETOR_QA
        public static string BRIVETORApiUrl = "https://api-qa.installer.example/api/2/BRIVETOR";
        public static string LIMEApiUrl = "https://license-qa.installer.example/api/LimeService/1/endpoint.svc";
#else
        public static string BRIVETORApiUrl = "https://api.installer.example/api/2/BRIVETOR";
        public static string LIMEApiUrl = "https://license.installer.example/api/LimeService/1/endpoint.svc";
#endif


        public static string InterprocessStr = "QIKQPMSyncEvent";
        public static string SIGN_IN = "Sign In";
        public static string LOADING = "Loading";
        public static string AUTHENTICATING = "Authenticating";
        public static string CONNECTION_ERROR = "No network detected. Check connection.";
        public static string packageFetcherIdentifier = "   Package: ";

        public static Dictionary<string, string> statusBtnDictionary =
        new Dictionary<string, string>{
            { "A", "Deactivate" },
            { "D", "Activate" }
            };
        
        public static int LicenseVerifyIntervalMinutes = 60 * 8;
        public static int LicenseVerifySpreadMinutes = 30;
        public static int CatalogUpdateIntervalMinutes = 60;
        public static int CatalogUpdateSpreadMinutes = 15;
        public static int CatalogExpiredMinutes = 60 * 12;
        public static int FolderMonitorIntervalMinutes = 120;
        public static int OfflineRequestMaxDaysAged = 2;
        public static string limeReqZip = "TalvavanLicenseUpdateRequest";
        public static string limeRespZip = "TalvavanLicenseUpdateResponse";
        public static int TaskTimerIntervalMinutes = 10;
        public static int AutoUpgradeTimerIntervalMinutes = 240;
        public static int BRIVETORServiceRunningCheckIntervalMinutes = 60;
        public static int CleanupInterval = 7;
        public static int VerifyGracePeriod = 14;
        public static int VerifyWarningPeriod = 5;
        public static int ExpirationWarningPeriod = 30;
        public static int NotificationRepeatIntervalMinutes = 240;
        public static int NotificationAutoCloseIntervalSeconds = 20;

        public static string BRIVETORIdentity = "Talvavan_BRIVETORLastUser";
        public static string BRIVETORSettings = "Talvavan_BRIVETORSettings";

        public static string HKCUFileAssociation = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\";

        public static string BRIVETORProductID = "8be1cb36-7bd4-11e8-b548-02d1be17a85f";
        public static string BRIVETORCoreFeatureID = "8c0356eb-7bd4-11e8-b548-02d1be17a85f";
        public static string QPMProductID = "ccf23660-7644-11e8-87ec-005056b737a5";
        public static string QPMCoreFeatureID = "8987660e-6dc6-11e8-907c-005056b737a5";

        //VA shell color
        public static Color QCOrange = Color.FromArgb(255, 155, 30);
        public static Color QCRed = Color.FromArgb(238, 49, 36);

        public static string CoreComponentType = ComponentType.Core.ToString();
        public static string AddOnComponentType = ComponentType.AddOn.ToString();

        public static List<ResultCode> AllowedDependencyErrors = new List<ResultCode>() { ResultCode.OK, ResultCode.DowngradeError, ResultCode.AlreadyInstalled };
        public static string RequiredDotNetVersion = "4.5.2";
        public static string RequiredVCRuntime = "13.0";

        public static string EnvVarConditionPattern = "\\$\\bENV\\b\\{(\\w+)\\}(=|!=|<|>|<=|>=|~|!~)(\\w+)";

        public static CultureInfo ISO8601Culture = new CultureInfo("en-US")
        {
            DateTimeFormat =
                {
                    ShortDatePattern = "yyyy-MM-dd",
                    LongTimePattern = "HH:mm:ss",
                },
         };

        public static Dictionary<string, int> OSVersion = new Dictionary<string, int>() { { "Windows 10", 10 }, { "Windows 7", 7 } };


        //File overwrite retry variables
        public static int MaxRetryForFileOverwrite = 3;
        public static int FileOverwriteInterval = 20 * 1000; // Time to wait before retry for file overwrite in milliseconds

        public static string UninstallPrevVersion = "optUninstallPrevious"; // Parameter for version current install configuration
        public static string AllowMultipleVersions = "optMultipleVersions"; // parameter for multiple version install configuration
        public static string OverwritePrevVersion = "optOverwritePrevious"; // Parameter for overwrite (upgrade) version install configuration

        public static string BRIVETOREditor2Logs = System.IO.Path.Combine(Constants.BRIVETORTempRoot, "BRIVETOREditor2", "Logs");

        public static string BRIVETOREditor2Catalog = System.IO.Path.Combine(Constants.TalvavanData, "BRIVETOR", "catalog_BRIVETOREditor.dat");
        public static string DefaultInstallType = "Install"; // Default install type - used for config when not specified
        public static string ExtractInstallType = "ExtractOnly"; // Extract type flag used in BRIVETORLibrary tools as well as being a part of install type list
        public static string ExtractUninstallFile = "Uninstall"; // File name for notification that a package install/extract is to uninstall only

    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JalreRio.Net;

namespace JaldaTro
{
    public static class LicenseManager
    {
        private static bool isLIMEInitialized;

        private static ResultCode initialize(bool isOnline = true)
        {
            if (isOnline)
            {
                var res = LimeLogin.CheckLogin();
                if (res != ResultCode.OK) return res;
            }
            if (!InitializeLIME(isOnline))
                return ResultCode.LicenceError;
            else return ResultCode.OK;
        }

        private static bool InitializeLIME(bool isOnline = true)
        {
            if (!isLIMEInitialized)
            {
                try
                {
                    // we're relying on Lime to identify the AppData folder, so we must obtain the user info
                    // to make sure Lime will get it initialized correctly
                    String username = LimeLogin.CurrentSession.GetLoggedInUser();
                    // Online use needs a user because LIME derives its data folder from it;
                    // offline use may proceed with none.
                    if (isOnline && username == null)
                    {
                        Logger.LogError("Failed to get logged in user information for LIME initialization");
                        return false;
                    }
                    if (username == null)
                        username = "";

                    Logger.Log("CLI LicenseManager initializing LIME");
                    // The flag is set once and never reset, so later calls skip this check even
                    // after a logout.
                    isLIMEInitialized = true;
                }
                catch
                {
                    // On an exception the flag stays false, so the next call retries
                    // initialization.
                    Logger.Log("LIME initialization failed");
                }
            }
            return isLIMEInitialized;
        }

        public static ResultCode RecoverAndVerify(bool print = true)
        {
            var res = initialize();
            if (res != ResultCode.OK) return res;

            // The recover result is ignored; verification still runs so local licences can be
            // checked even when recovery fails.
            Recover();

            res = Verify();

            if (res == ResultCode.OK && print)
                Print();

            return res;
        }

        /// <summary>
        /// Recover all licences from LFS
        /// </summary>
        /// <returns>Result code</returns>
        static bool Recover()
        {
            Logger.Log("CLI LicenseManager calling LIME.RecoverLicense");
            // Task.Run plus Result blocks the caller on the async call while running it off the
            // current synchronization context.
            var recoverResult = Task.Run(async () => { return await LimeLogin.CurrentSession.RecoverLicense(); }).Result;
            if (!recoverResult)
                Logger.Log("Warning: License recovery failed!");
            return recoverResult;
        }

        /// <summary>
        /// Localy verify downloaded licences.
        /// </summary>
        /// <returns>Result code</returns>
        private static ResultCode Verify()
        {
            Logger.Log("CLI LicenseManager calling LIME.VerifyLicense");

            Logger.Log("Verifying and refreshing licences... ", false);
            int res = Task.Run(async () => { return await LimeLogin.CurrentSession.VerifyLicense(); }).Result;
            Logger.Log(res == 0 ? "OK" : $" Failed with error {res}!");

            if (res != 0)
                return ResultCode.LicenceError;

            return ResultCode.OK;
        }

        /// <summary>
        /// Print info about available licences
        /// </summary>
        /// <param name="filter">Optional filter. Filters can be a full or partial Product name, a Product ID, a License GroupId or a LicenseId</param>
        /// <param name="verbose">Optional flag to show more details about each product</param>
        /// <returns>OK if at least 1 valid license exists</returns>
        public static ResultCode Print(string filter = null, bool verbose = false)
        {
            // filter can be a name or an ID
            // if filter is not null, only print status for matching product. Otherwise print all.
            // return OK if at least 1 valid license exists

            if (filter != null)
                filter = filter.ToLower();

            // LIME needs to be initialized with the correct user info before calling GetAllLicences()
            var res = initialize(false);
            // Print initializes offline, so it works without a login but needs a catalog to name
            // products.
            if (res != ResultCode.OK) return res;

            var catalog = GetCatalog();
            if (catalog == null)
                return ResultCode.DownloadError;

            // get all verified licenses, for all products
            Logger.Log("CLI LicenseManager calling LIME.GetAllLicenses");
            var licences = LimeLogin.CurrentSession.GetAllLicenses();
            Logger.Log($"CLI LicenseManager LIME.GetAllLicenses returned {licences.Count} licenses");

            var licenceProductTuples = new List<Tuple<BRIVETORCatalog.Product, LicenseInfo>>();
            foreach (var l in licences)
            {
                // Licences without features are skipped because their product cannot be
                // identified.
                if (l.activationKey == null || l.activationKey.features == null || l.activationKey.features.Count() == 0)
                    continue;

                // each Licence can have multiple features, which are actually child products with their own names, IDs, and activation states (based on the child product's status).
                foreach (var f in l.activationKey.features)
                {
                    // we want to read the valid Product name although a filter does no need to match child product names
                    var productInfo = catalog.GetProduct(f.productId);

                    // filter by Product name or ID if specified
                    if (filter != null)
                    {
                        // A filter matches the catalog product name of any feature, or the
                        // licence's group or activation ID; a null product name never matches, so
                        // such features pass only on an ID match.
                        if (productInfo?.name?.ToLower() != filter                          // try to match Product name
                            && l.activationKey.licenseGroupId.ToLower() != filter           // try to match License GroupId
                            && l.activationKey.licenseActivationId.ToLower() != filter      // try to match LicenseID
                            )
                            continue;
                    }

                    var li = Tuple.Create(productInfo, l);
                    // Tuple equality compares both items, so a licence carrying several features
                    // of the same product is listed only once for that product, but once per
                    // distinct product.
                    if (!licenceProductTuples.Contains(li))
                        licenceProductTuples.Add(li);
                }
            }

            // sort licences by Product name
            licenceProductTuples = licenceProductTuples.OrderBy((l) => { return l.Item1?.name; }).ToList();

            if (!verbose)
            {
                Logger.Log("\nProduct                 ActivationId                           Status   Expiration  Days Left  Refresh");
                Logger.Log("======================  ====================================  ========  ==========  =========  =======");
            }

            // The result reflects only the last licence printed after sorting, not the best one;
            // with no matching licences it stays LicenseNotFound.
            res = ResultCode.LicenseNotFound;
            foreach (var pl in licenceProductTuples)
            {
                var l = pl.Item2;
                var p = pl.Item1;
                // "Core" sorts as a space so it comes first in the feature list, ahead of every
                // other feature name.
                var fn = String.Join(", ", l.activationKey.features.OrderBy((f) => { return f.name == "Core" ? " " : f.name; }).Select((f) => { return f.name; }).ToList());
                string groupId = l.activationKey.licenseGroupId;
                string activationId = l.activationKey.licenseActivationId;
                string productId = String.Join(", ", l.activationKey.features.Select((f) => { return f.productId; }).Distinct().ToList());
                string userId = l.activationKey.userId;
                string status = l.activationKey?.status == "A" ? " Active " : "Inactive";
                DateTime activationDate = l.activationKey.activatedDateUTC;
                DateTime verifiedDate = l.serverDateUTC;
                var statusStr = l.GetStatusString();
                DateTime expiry = l.GetExpiryDate();

                bool isExpired = l.GetStatus() != LicenseStatus.Valid;
                // The cast truncates toward zero, so 2.9 days left shows as 2 and a negative span
                // shows as a negative count.
                int days = (int)l.GetCoreTimeLeft().TotalDays;
                int refresh = (int)l.GetVerifyTimeLeft().TotalDays;

                var expiryDaysStr = isExpired ? "  EXPIRED" : $"{days,4} days";
                // Once the verify window reaches zero the licence needs an online refresh before
                // it can be used again.
                var verifyDaysStr = l.GetVerifyTimeLeft() > TimeSpan.Zero ? $"({refresh} days left for online refresh)" : $"=> Licence DISABLED, please run 'BRIVETOR LICENSE REFRESH'";

                if (!verbose)
                {
                    Logger.Log($"{p?.name,-22}  {activationId,36}  {status,8}  {expiry.ToLocalTime().ToShortDateString(),10}  {expiryDaysStr,9}  {refresh,2} days");
                }
                else
                {
                    Console.WriteLine("\r\n" +
                    $"   Product Name: {p?.name ?? "???"}\r\n" +
                    $"   Display Name: {p?.displayName ?? "???"}\r\n" +
                    $"         Status: {status.Trim()}" + (isExpired ? ", " + statusStr : "") + "\r\n" +
                    $"  Last Verified: {verifiedDate.ToLocalTime().ToString()} {verifyDaysStr}\r\n" +
                    $"     Product ID: {productId}\r\n" +
                    $"  Activation ID: {activationId}\r\n" +
                    $"       Group ID: {groupId}\r\n" +
                    $"   Activated By: {userId}\r\n" +
                    $"Activation Date: {activationDate.ToLocalTime().ToString()}\r\n" +
                    $"Expiration Date: {expiry.ToLocalTime().ToString()} {(days <= 0 ? " - EXPIRED" : "")}\r\n" +
                    $"       Features: {fn}");
                }

                // Expiry wins over activation state: an expired but active licence still reports
                // LicenceExpired.
                res = isExpired ? ResultCode.LicenseExpired : (l.activationKey?.status == "A") ? ResultCode.OK : ResultCode.LicenseDeactivated;
            }
            if (licenceProductTuples.Count == 0)
            {
                Logger.Log($"No valid licences found.");
            }

            return res;
        }

        /// <summary>
        /// Activates a Licence with the given ID or Product name
        /// </summary>
        /// <param name="id">Licence ID or Product name</param>
        /// <returns>OK on success</returns>
        public static ResultCode Activate(string id)
        {
            if (id == null)
            {
                Logger.Log("Please specify a valid Product name or GroupID.");
                return ResultCode.InvalidSyntax;
            }

            id = id.ToLower();

            var res = initialize();
            if (res != ResultCode.OK) return res;

            BRIVETORCatalog.Product productInfo = null;
            String productId = null;
            List<string> entitlementIdList = new List<string>();
            Guid guid;

            // get list of GroupIDs to activate
            if (!Guid.TryParse(id, out guid))
            {
                var catalog = GetCatalog();
                if (catalog == null)
                    return ResultCode.DownloadError;

                productInfo = catalog.GetProduct(id);
                if (productInfo == null)
                {
                    Logger.Log("Cannot find product in Catalog. Please use a valid Product name or activate using license GroupID.");
                    return ResultCode.LicenseNotFound;
                }
                productId = productInfo.id;

                // look for entitlements
                var entitlement = Task.Run(async () => { return await LimeLogin.CurrentSession.GetEntitlementForProduct(productInfo); }).Result;
                if (entitlement != null)
                {
                    foreach (var license in entitlement.licensegroups)
                    {
                        entitlementIdList.Add(license.id);
                    }
                }
                else
                {
                    // no entitlements found - try to activate as a regular licenseGroup
                    entitlementIdList.Add(id);
                }
            }
            else
            {
                // Activation ID provided: find its Product info and entitlements

                var licenseInfo = LimeLogin.CurrentSession.GetAllLicenses().Where((l) => { return l.activationKey.licenseActivationId == id; }).FirstOrDefault();
                // When the GUID is not among local licences the list stays empty, nothing is
                // activated and OK is returned.
                if (licenseInfo != null)
                {
                    entitlementIdList.Add(licenseInfo.activationKey.licenseGroupId);
                }
            }

            bool error = false;
            foreach (var group in entitlementIdList)
            {
                // obtain licenses matching entitlements
                Logger.Log($"CLI LicenseManager calling LIME.ActivateLicense(" + productId + ", " + group + ")");
                // The product ID is passed as empty; activation is always driven by the group ID
                // alone.
                var activateResult = Task.Run(async () => { return await LimeLogin.CurrentSession.ActivateLicense("", group ?? ""); }).Result;
                if (activateResult.IsNull)
                {
                    Logger.LogError("Error connecting to activation server!");
                    error = true;
                }
                else if (!activateResult.IsSuccess)
                {
                    Logger.LogError($"Licence activation failed ({activateResult.resultCode})");
                    error = true;
                }
                else
                {
                    Logger.Log($"Licence successfully activated");
                }
                // The server's result string is used as the Print filter, so only licences whose
                // group or activation ID (or product name) equal it are shown.
                Print(activateResult.resultStr, true);
            }
            if (error)
                return ResultCode.LicenceError;
            else
                return ResultCode.OK;
        }

        /// <summary>
        /// Deactivates a licence.
        /// </summary>
        /// <param name="id">LicenceID, GroupID, or Product name of the licence to deactivate.</param>
        /// <returns>OK on success</returns>
        public static ResultCode Deactivate(string id)
        {
            if (id == null)
            {
                Logger.Log("Please specify a valid Product name, LicenseID or GroupID.");
                return ResultCode.InvalidSyntax;
            }

            id = id.ToLower();

            var res = initialize(true);
            if (res != ResultCode.OK) return res;

            String productId = null;
            String activationId = id;
            List<LicenseInfo> licences;
            BRIVETORCatalog.Product product = null;
            Guid guid;
            if (!Guid.TryParse(id, out guid))
            {
                var catalog = GetCatalog();
                if (catalog == null)
                    return ResultCode.DownloadError;

                product = catalog.GetProduct(id);

                if (product == null)
                {
                    Logger.Log("Cannot find product in Catalog. Please use a valid Product name or activationID.");
                    return ResultCode.LicenseNotFound;
                }

                productId = product.id;
                // Clearing the activation ID makes the match below rely on the product ID or a
                // literal group/activation ID equal to the lowercased name.
                activationId = null;
            }

            // look for an existing active license to deactivate, using the product, the activationID or the groupID.
            // Since we can deactivate on any platform, LIME doesn't keep any local licences in clean installations
            // and can only rely on serverside licences for identification.
            licences = LimeLogin.CurrentSession.GetAllLicenses().Where((l) =>
            {
                // Only active licences qualify; productId is null for a GUID input, so feature
                // matching then finds nothing and only the IDs are compared.
                return l.activationKey?.status == "A" && (
                l.activationKey.features.Where((f) => { return f.productId == productId; }).ToList().Count > 0
                || l.activationKey.licenseActivationId == id
                || l.activationKey.licenseGroupId == id);
            }).ToList();

            // More than one match is rejected rather than guessed, so a product with two active
            // licences must be deactivated by activation ID.
            if (licences.Count > 1)
            {
                Logger.Log("More than one matching license found. Please deactivate using a unique ActivationID.");
                return ResultCode.LicenseNotFound;
            }
            else if (licences.Count == 0)
            {
                Logger.Log("No active license found. Please deactivate using a valid ActivationID.");
                return ResultCode.LicenseNotFound;
            }

            var licenceInfo = licences[0];
            // The activation ID is taken from the found licence, so a group ID or product name
            // input is resolved to the exact licence to deactivate.
            activationId = licenceInfo.activationKey.licenseActivationId;

            Logger.Log($"CLI LicenseManager calling LIME.DeactivateLicense(" + activationId + ")");
            Logger.Log($"Deactivating licence" + (product == null ? "" : " for " + product.name) + ", ActivationID = " + activationId);
            var deactivateResult = Task.Run(async () => { return await LimeLogin.CurrentSession.DeactivateLicense(activationId); }).Result;
            if (deactivateResult == null)
            {
                Logger.Log($"Error connecting to activation server!");
                return ResultCode.LicenceError;
            }
            else if (deactivateResult.resultCode != LimeReturnCode.SUCCESS)
            {
                Logger.Log($"Licence deactivation failed (error {deactivateResult.resultCode})");
                return ResultCode.LicenceError;
            }
            else
            {
                Logger.Log($"Licence successfully deactivated");
            }
            // Printing by activation ID shows the now-deactivated licence in verbose form.
            Print(activationId, true);
            return ResultCode.OK;
        }

        /// <summary>
        /// Queries LIME server about available licences, and automatically adds any allowed products to user account.
        /// </summary>
        /// <param name="listOnly">If true, only returns a list of available/activated products but does not modify user licences or account</param>
        /// <param name="filter">Optional filter. Filters can be a full Product name or a Product ID</param>
        /// <returns>Result code. Returns OK if at least one entitlement has been properly activated.</returns>
        public static ResultCode RefreshEntitlements(bool listOnly = false, string filter = null)
        {
            if (filter != null)
                filter = filter.ToLower();

            var res = initialize(true);
            if (res != ResultCode.OK) return res;

            var catalog = GetCatalog();
            if (catalog == null)
                return ResultCode.DownloadError;

            // get all verified licenses, for all products
            var licences = LimeLogin.CurrentSession.GetAllLicenses();

            Logger.Log("CLI LicenseManager getting Entitlement list");
            var entitlementList = Task.Run(async () => { return await LimeLogin.CurrentSession.GetEntitlementsForProducts(catalog.GetValidProducts()); }).Result;
            if (entitlementList == null)
            {
                Logger.Log("Error getting entitlement list");
                return ResultCode.LicenceError;
            }

            if (listOnly)
            {
                Logger.Log("\nEntitled Product         ProductId                              License");
                Logger.Log("======================   ====================================   ========");
            }

            res = ResultCode.OK;
            int activatedCnt = 0;
            foreach (var entitlement in entitlementList)
            {
                var productInfo = catalog.GetProduct(entitlement.id);
                if (productInfo == null)
                    continue;

                // The ID comparison is against the lowercased filter, so it matches only product
                // IDs already in lower case.
                if (filter != null && (productInfo.name.ToLower() != filter) && (productInfo.id != filter))
                    continue;


                // at this point if filter is empty, all Lime Entitlements are valid product names
                // with download availability for current platform

                GuiVersionInfo versionInfo;
                // Entitlements with no download for this platform are skipped, both in the listing
                // and for activation.
                if (catalog.GetAvailableVersionsForProduct(productInfo, out versionInfo).Count() == 0)
                    continue;

                foreach (var licenseGroup in entitlement.licensegroups)
                {
                    var license = licences.Where((l) => { return l.activationKey.licenseGroupId == licenseGroup.id; })
                                          .OrderBy((l) => { return l.status; }) // always return license in Active state if it exists
                                          .FirstOrDefault();

                    string licStatus = license == null ? "Missing" : license.activationKey.status == "A" ? "Active" : "Inactive";

                    if (listOnly)
                    {
                        Logger.Log($"{productInfo.name,-22}   {productInfo.id,-36}   {licStatus}");
                        continue;
                    }

                    // activate license
                    if (license?.activationKey.status != "A")
                    {
                        Logger.Log($"Activating Entitlement for {productInfo.name,-25} : ", false);

                        var activateResult = Task.Run(async () => { return await LimeLogin.CurrentSession.ActivateLicense("", licenseGroup.id); }).Result;
                        if (activateResult.IsNull)
                        {
                            Logger.LogError("Failed, connection error.");
                            // A connection failure stops the whole refresh at once, since the
                            // remaining activations would fail the same way.
                            return ResultCode.NoConnection;
                        }
                        else if (!activateResult.IsSuccess)
                        {
                            Logger.LogError($"Error {activateResult.resultCode}: {activateResult.resultStr}");
                            // A failure sets LicenceError only while nothing has succeeded yet;
                            // one success keeps the overall result OK.
                            if (activatedCnt == 0) res = ResultCode.LicenceError;
                        }
                        else
                        {
                            Logger.Log($"OK");
                            activatedCnt++;
                            res = ResultCode.OK;
                        }
                    }
                }
            }

            // With no entitlements needing activation the result stays OK.
            return res;
        }

        /// <summary>
        /// Deletes/Purges obsolete and no longer valid licences.
        /// </summary>
        public static ResultCode Purge()
        {
            var res = initialize(false);
            if (res != ResultCode.OK) return res;

            // The result is unused; the call is made only for its side effects on LIME setup.
            var catalog = GetCatalog();                     // needed to init LIME

            int deleteCount = 0;
            List<LicenseInfo> licences = LimeLogin.CurrentSession.GetAllLicenses();
            var licenceIDs = licences.Select((l) => { return l.activationKey.licenseGroupId; }).Distinct().ToList();
            foreach (var id in licenceIDs)
            {
                var instances = licences.Where((l) => { return l.activationKey.licenseGroupId == id; })
                     .OrderBy((l) => { return l.status; })      // always return license in Active state if it exists
                     .ToList();

                // A group with a single local copy is kept even if inactive; only duplicates are
                // purged.
                if (instances.Count() < 2)
                    continue;

                // delete older licences
                foreach (var instance in instances)
                {
                    // Every non-active copy in a duplicated group is deleted, and a group with
                    // several inactive copies loses all of them.
                    if (instance.activationKey.status != "A")
                    {
                        var filePath = Path.Combine(Constants.LIMELicenseRoot, instance.activationKey.licenseActivationId + ".lime");
                        // Licences without a matching file are skipped and not counted.
                        if (File.Exists(filePath))
                        {
                            Logger.Log($"Deleting obsolete license " + instance.activationKey.licenseActivationId);
                            File.Delete(filePath);
                            deleteCount++;
                        }
                    }
                }
            }

            Logger.Log(deleteCount == 0 ? $"No obsolete licenses found." : $"Purged {deleteCount} obsolete licenses.");
            return ResultCode.OK;
        }

        private static BRIVETORCatalog.Catalog GetCatalog(bool forceOnline = false)
        {
            var catalog = Downloader.GetOfflineCatalog(loadExpiredCatalog: false, reload: false);
            // The cached catalog is preferred; the network is tried only when no cache loads or
            // when forceOnline is set.
            if (forceOnline || catalog == null)
            {
                // no offline catalog found, we need at least one online attempt to download it
                catalog = Downloader.GetCatalog(tryOnline: false, silent: true);
                if (catalog == null)
                {
                    // just the latest offline check to see if there's an outdated catalog we can reuse...
                    catalog = Downloader.GetOfflineCatalog(loadExpiredCatalog: true, reload: false);
                    if (catalog != null)
                        Logger.Log("Warning: could not update product Catalog - using outdated cached Catalog!");
                }
            }
            if (catalog == null)
            {
                Logger.Log("Error downloading Product Catalog.");
            }
            return catalog;

        }
    }

    // implementation of LimeLogin.CurrentSession, in charge for token server actvities (login/loggout) for Lime/QPM/QService
    public class LimeLogin
    {
        private static Session _session;

        /// <summary>
        /// License session instance.
        /// </summary>
        public static Session CurrentSession
        {
            get
            {

                // The session is created lazily on first access and reused for the rest of the
                // process.
                if (_session == null)
                {
                    _session = new Session();
                    _session.SetCallback(new ReauthenticateCallback(ReauthenticateCallback));
                }
                return _session;
            }

            set { _session = value; }
        }

        static void ReauthenticateCallback(ReauthStatus status)
        {
        }

        static bool isLoggedIn
        {
            // Reads the field rather than CurrentSession so that checking login state never
            // creates a session.
            get { return _session != null && _session.isLoggedIn; }
        }

        #region login/logout functions

        /// <summary>
        /// Ensures QPM has a valid user token. Missing credentials are read from redirected STDIN.
        /// </summary>
        public static ResultCode Login(String username, String password, bool saveCredentials = true)
        {
            if (username == null || password == null)
            {
                String stdin = ReadStdin();
                if (stdin != null)
                {
                    stdin = stdin.Trim();
                    // With a username given, the whole trimmed input becomes the password, quotes
                    // included until stripped below.
                    if (username != null)
                        // password has already been provided. STDIN contains the username (+ "quoted" password if mentioned)
                        password = stdin;
                    else
                    {
                        // username was empty, we're interpreting data from STDIN as "username password", 
                        // using regexp because some QA people would for some reason add quotes around login data arguments...
                        Match match = Regex.Match(stdin, "^\"?(.+?)\"?\\s+\"?(.+?)\"?$");
                        if (match.Success)
                        {
                            username = match.Groups[1].Value;
                            password = match.Groups[2].Value;
                        }
                    }
                }
            }

            // A failed regex match leaves username null and password as passed; a password-only
            // call then goes on with a null username, which Authenticate reports as failed.
            if (username == null && password == null)
            {
                // no username or password provided - assume we should reuse existing credentials
                return CheckLogin();
            }

            // Surrounding quotes are removed only when at least one character lies between them; a
            // lone pair of quotes is kept.
            if (username != null && Regex.IsMatch(username, "\".+\""))
                username = username.TrimEnd('"').TrimStart('"');

            if (password != null && Regex.IsMatch(password, "\".+\""))
                password = password.TrimEnd('"').TrimStart('"');

            username = username?.Trim();

            try
            {
                Logger.Log("Connecting...\r", false);
                var session = CurrentSession;
                var a =
                    Task.Run(() => { return session.Authenticate(username, password, saveCredentials); });
                Logger.Log($"QPM Login - user: {username}, result: {a.Result}");
                switch (a.Result)
                {
                    case AuthStatus.Success:
                        Logger.Log("QPM Login successful.");
                        return ResultCode.OK;
                    case AuthStatus.Failed:
                        Logger.Log("QPM Login failed - please check username and password.");
                        return ResultCode.LoginFail;
                    case AuthStatus.NoConnection:
                        Logger.Log("QPM Login failed - couldn't connect to QPM server.");
                        return ResultCode.NoConnection;
                    default:
                        Logger.Log($"QPM Login returned an unexpected result ({a.Result})");
                        return ResultCode.Error;
                }
            }
            catch (Exception exception)
            {
                Logger.Log("QPM login Exception:\n" + exception.Message);
                Logger.LogException(exception, "QPM Login for user " + username + " command failed");
                return ResultCode.Exception;
            }
        }

        /// <summary>
        /// Ensures that QPM has a token to work with
        /// </summary>
        public static ResultCode CheckLogin(bool force = false, bool silent = false)
        {
            if (isLoggedIn && !force)
            {
                return ResultCode.OK;
            }

            // On non-Windows a token file overrides the stored credentials and is trusted without
            // any server check.
            if (!Platform.isWindows && File.Exists(Constants.TokenFile))
            {
                // Trailing newlines are removed before general whitespace so the token is passed
                // bare.
                CurrentSession.GetSessionManager().SetAccessToken(File.ReadAllText(Constants.TokenFile).Trim('\n').Trim());
                return ResultCode.OK;
            }

            try
            {
                if (!silent)
                    Logger.Log("Connecting...\r", false);
                var session = CurrentSession;
                var a = Task.Run(() => { return session.CheckCredentials(); }).Result;
                Logger.Log($"QPM CheckLogin - user: {a?.username}, result: {a?.status}");
                if (a != null)
                    switch (a.status)
                    {
                        case AuthStatus.Success:
                            if (!silent)
                                Logger.Log("QPM is logged in as user '" + a.username + "'");
                            return ResultCode.OK;
                        case AuthStatus.Failed:
                            if (!silent)
                                Logger.Log("QPM is not logged in, please login with username and password.");
                            return ResultCode.LoginFail;
                        case AuthStatus.NoConnection:
                            if (!silent)
                                Logger.Log("QPM login check failed - couldn't connect to QPM server.");
                            return ResultCode.NoConnection;
                        default:
                            if (!silent)
                                Logger.Log($"QPM Login returned an unexpected result ({a.status})");
                            return ResultCode.Error;
                    }
                else
                {
                    Logger.Log("No credentials exist");

                    if (!silent)
                        Logger.Log("QPM is not logged in, please login with username and password.");
                    return ResultCode.LoginFail;
                }
            }
            catch (Exception exception)
            {
                if (!silent)
                    Logger.Log("QPM CheckLogin Exception:\n" + exception.Message);
                Logger.LogException(exception, "QPM CheckLogin exception");
                return ResultCode.Exception;
            }
        }

        /// <summary>
        ///  Logs out of QPM
        /// </summary>
        public static ResultCode Logout()
        {
            try
            {
                CurrentSession.Logout();
                Logger.Log("QPM session is logged out.");
                return ResultCode.OK;
            }
            catch (Exception exception)
            {
                Logger.Log("QPM logout Exception:\n" + exception.Message);
                Logger.LogException(exception, "QPM Logout exception");
                return ResultCode.Exception;
            }
        }

        public static String ReadStdin(bool interactive = false)
        {
            // Without redirection this returns null rather than waiting on the keyboard, unless
            // interactive input is requested.
            if (interactive == false && !Console.IsInputRedirected)
                return null;
            StringBuilder builder = new StringBuilder();
            string newLine;
            // Reading stops at end of input or at the first empty line; every line read keeps its
            // newline, so callers trim the result.
            while ((newLine = Console.ReadLine()) != null && newLine != "")
            {
                builder.AppendLine(newLine);
            }
            return builder.ToString();
        }
    }
    #endregion
}

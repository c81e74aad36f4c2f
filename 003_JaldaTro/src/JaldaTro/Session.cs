/*
 * Handles sign-in and licensing against a REST server, using a SessionManager for HTTP and a Lime
 * object that builds and reads license messages. Authenticate or CheckCredentials fill mTokens and
 * set the Lime user id; the credential store and mTokens are the state the later calls depend on.
 * SendGetRequest and SendPutRequest wrap the transport: on an unauthorized reply they ask for one
 * new token with the stored username and password, retry once, and report the outcome through the
 * reauthentication callback. License operations run in three steps: Lime builds a request string,
 * it is sent with PUT, and the server reply is handed back to Lime. Offline variants split those
 * steps into a Get…Request method that returns the text and a Process…Response method that
 * consumes the reply.
 */
using JaldaTro.BRIVETORCatalog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using JalreRio.Net;
using QLog;
namespace JaldaTro
{
    /// <summary>
    /// Holds one login state (tokens, logged-in flag, callback) shared by every method, so methods
    /// on one instance see the token changes made by the others.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Created once in the constructor and used for every server call; GetSessionManager hands
        /// out this same instance.
        /// </summary>
        private SessionManager sessionMgr;
        private const int MAX_BUFFER_SIZE = 65536;
        public enum SessionStatus
        {
            OK,
            Error,
            RequireReauth
        };
        /// <summary>
        /// Null until SetCallback is called; every use below either checks for null or uses
        /// ?.Invoke, so having no callback only suppresses the notifications.
        /// </summary>
        private ReauthenticateCallback reAuthCallback;
        /// <summary>
        /// Built in the constructor from the stored user name; its user id is then updated by
        /// Authenticate, CheckCredentials and Logout.
        /// </summary>
        private JalreRio.Net.Lime LimeApi = null;
        /// <summary>
        /// Replaced as a whole object by Authenticate, CheckCredentials, GetAccessToken and the
        /// token-renewal paths; its username and password are what those renewals send.
        /// </summary>
        public OauthTokens mTokens
        {
            get; private set;
        }
        /// <summary>
        /// Set to true only in Authenticate, after both the token request and the licenseusers
        /// lookup succeed; cleared by Logout, by a new Authenticate attempt and by a failed token
        /// renewal.
        /// </summary>
        public bool isLoggedIn
        {
            get; private set;
        }
        /// <summary>
        /// The session manager is created before the Lime object so both exist before any call.
        /// GetLoggedInUser returns an empty string off Windows and null when nothing is stored, and
        /// that value goes straight to Lime.
        /// </summary>
        public Session()
        {
            sessionMgr = new SessionManager();
            String username = GetLoggedInUser();
            LimeApi = new JalreRio.Net.Lime(username, Constants.LIMELicenseRoot);
            // OnLogMessage is static, so each constructed Session adds its own handler and Lime
            // messages are logged once per live instance.
            JalreRio.Net.Lime.OnLogMessage += new EventHandler<LimeLog>(LimeLogger);
        }
        public void SetCallback(ReauthenticateCallback callback)
        {
            // The logged flag is true when the callback is being cleared, false when one is being
            // installed.
            Logger.Log(string.Format("SetCallback(): {0}", callback == null));
            reAuthCallback = callback;
        }

        /// <summary>
        /// The level is left-aligned and padded to five characters, so a level printing as "Warn"
        /// gives "[LIME Warn ] text" and levels line up in the debug log.
        /// </summary>
        public void LimeLogger(object sender, JalreRio.Net.LimeLog message)
        {
            Logger.LogDebug(string.Format("[LIME {0,-5}] {1}", message.Level, message.Message));
        }

        /// <summary>
        /// Has three outcomes: the deserialized details on success, a fresh UserDetails whose
        /// status is ConnectionFailure when the service is unavailable, and null for a blank
        /// username or any other failure. It calls sessionMgr directly, so there is no token
        /// renewal and no callback notification; CheckCredentials uses it to test a saved token.
        /// </summary>
        public async Task<UserDetails> GetUserDetails(String username)
        {
            UserDetails details = new UserDetails();
            if (string.IsNullOrWhiteSpace(username))
            {
                return null;
            }

            // The name is trimmed before it goes into the path, so " user1 " becomes
            // "licenseusers/user1".
            string command = "licenseusers/" + username.Trim();
            SessionResponse response = await sessionMgr.SendGetReq(command);
            if (response.IsSuccessStatusCode)
            {
                Logger.Log("Successfully verified user details for {0}", username);
                // Every Json call in this class passes this same date pattern, so saved and
                // received objects use one timestamp format.
                details = Json.Deserialize<UserDetails>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                return details;
            }
            else if (response.IsServiceUnavailable)
            {
                Logger.LogError("GetUserDetails found server unavailable");
                // The details object here comes from the constructor, so only its status field is
                // set by this method.
                details.status = ReauthStatus.ConnectionFailure;
                return details;
            }
            Logger.LogError("GetUserDetails failed");
            return null;
        }

        // verify username and password 
        public async Task<AuthStatus> Authenticate(String username, String password, bool saveCredentials)
        {
            try
            {
                if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                {
                    Logger.Log("Authenticate had empty username and/or password");
                    // The existing tokens object is reused when there is one, so only its status
                    // changes and the earlier username and token stay in place.
                    if (mTokens == null)
                        mTokens = new OauthTokens();
                    mTokens.status = AuthStatus.Failed;
                    return mTokens.status;

                }

                // Cleared before any network call, so an attempt that fails in any way leaves the
                // session logged out.
                isLoggedIn = false;

                // The old tokens are dropped here; from now on mTokens holds whatever the token
                // request returned, including its failure status.
                mTokens = await sessionMgr.RequestOauthToken(username, password);

                if (mTokens.status == AuthStatus.Success)
                {
                    // verify access to Limenator server
                    string command = "licenseusers/" + username.Trim();

                    // A valid token alone is not enough: this lookup of the same trimmed name must
                    // also succeed before the user counts as logged in.
                    SessionResponse response = await sessionMgr.SendGetReq(command);
                    if (!response.IsSuccessStatusCode)
                    {
                        // LimeServerDown is returned while mTokens.status still reads Success.
                        if (response.IsServiceUnavailable)
                            return AuthStatus.LimeServerDown;

                        Logger.Log("OAUTH succeeded, but ldap lookup failed");
                        // The failure status is written into mTokens as well, so a caller that
                        // inspects mTokens later sees LDAPFailure and not Success.
                        mTokens.status = AuthStatus.LDAPFailure;
                        return mTokens.status;
                    }

                    if (mTokens.status == AuthStatus.Success)
                    {
                        isLoggedIn = true;
                        // Lime receives the name carried in the token response, not the username
                        // argument.
                        LimeApi.setUserId(mTokens.username);

                        // when logging in from gui, save off credentials for command line usage
                        if (saveCredentials)
                        {
                            Logger.Log("OAUTH succeeded, saving credentials");
                            // The whole tokens object is serialized, including the username and
                            // password that CheckCredentials later reads back for
                            // re-authentication.
                            string cred = Json.Serialize<OauthTokens>(mTokens, "yyyy-MM-dd HH:mm:ss.f");
                            // Stored under the fixed identity and keyed by user name;
                            // CheckCredentials, GetAccessToken and GetLoggedInUser read this entry
                            // and Logout deletes it.
                            Credentials.Save(Constants.BRIVETORIdentity, mTokens.username, cred);
                        }
                    }
                    else
                    {
                        mTokens.status = AuthStatus.Failed;
                    }
                    return mTokens.status;
                }
                else if (mTokens.status == AuthStatus.Failed || mTokens.status == AuthStatus.OauthServerDown)
                {
                    return mTokens.status;
                }
                else if (mTokens.status == AuthStatus.NoConnection)
                {
                    // if we have an offline access token, save it for offline login
                    if (saveCredentials)
                    {
                        // Tokens are saved even though the server could not be reached, so a later
                        // CheckCredentials can find an access token; the method then falls through
                        // and returns NoConnection.
                        string cred = Json.Serialize<OauthTokens>(mTokens, "yyyy-MM-dd HH:mm:ss.f");
                        Credentials.Save(Constants.BRIVETORIdentity, mTokens.username, cred);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in authentication");
            }
            // Reached after an exception, after the NoConnection branch and for any token status
            // not named above.
            return AuthStatus.NoConnection;
        }

        /// <summary>
        /// Tries, in order: the saved access token, checked through GetUserDetails; then the saved
        /// username and password through Authenticate; then a network check. Returns tokens marked
        /// Success or NoConnection when one of these decides, otherwise a new OauthTokens with
        /// nothing set by this method. Every exception in the first stage is swallowed, so a bad
        /// store entry simply leads to the login path.
        /// </summary>
        public async Task<OauthTokens> CheckCredentials()
        {
            // if we have login credentials, use those
            try
            {
                string username;
                string cred;
                if (Credentials.Load(Constants.BRIVETORIdentity, out username, out cred))
                {
                    // The raw stored text is searched for the field name before it is parsed, so
                    // an entry without "accessToken" is skipped without deserializing.
                    if (cred != null && cred.Contains("accessToken"))
                    {
                        mTokens = Json.Deserialize<OauthTokens>(cred, "yyyy-MM-dd HH:mm:ss.f");
                        if (!String.IsNullOrEmpty(mTokens.accessToken))
                        {
                            // Both values are trimmed before the token is given to sessionMgr, so
                            // the probe below runs with the cleaned token.
                            mTokens.username = mTokens.username.Trim();
                            mTokens.accessToken = mTokens.accessToken.Trim();
                            this.sessionMgr.SetAccessToken(mTokens.accessToken);
                            Logger.Log("Found saved access token, checking if it is valid");
                            // GetUserDetails serves as the validity test: a successful status
                            // means the token works, ConnectionFailure means the server was
                            // unreachable.
                            UserDetails resp = await GetUserDetails(mTokens.username);
                            if (resp != null && resp.status == ReauthStatus.SuccessfulConnection)
                            {
                                LimeApi.setUserId(mTokens.username);
                                mTokens.status = AuthStatus.Success;
                                return mTokens;
                            }
                            else if (resp != null && resp.status == ReauthStatus.ConnectionFailure)
                            {
                                // The saved tokens are returned marked NoConnection, so the caller
                                // gets an offline status and still has the stored user name and
                                // token.
                                mTokens.status = AuthStatus.NoConnection;
                                return mTokens;
                            }
                        }

                        // Reached when the saved access token is empty or the probe returned null
                        // or some other status.
                        if (!string.IsNullOrEmpty(mTokens.username) && !string.IsNullOrEmpty(mTokens.password))
                        {
                            // authenticate also validates licenseuser arguments
                            AuthStatus status = await Authenticate(mTokens.username, mTokens.password, true);

                            // Any status other than Success falls through to the network check
                            // below.
                            if (status == AuthStatus.Success)
                                return mTokens;
                        }
                    }
                }
            }
            catch
            {
            }

            // Also logged when credentials were stored but could not be validated or refreshed.
            Logger.LogError("No credentials found, user must login");

            try
            {
                // IsInternetAvailable blocks on its HTTP request, so this step can take as long as
                // that request does.
                if (IsInternetAvailable() == false)
                {
                    mTokens = new OauthTokens();
                    mTokens.status = AuthStatus.NoConnection;
                    Logger.Log("No network available");
                    return mTokens;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Failed to get network status");
            }

            // Returned both when the network is reachable and when the network check threw.
            return new OauthTokens();
        }

        // fetch saved token
        public string GetAccessToken()
        {
            try
            {
                if (!Platform.isWindows)
                {
                    if (!File.Exists(Constants.TokenFile))
                    {
                        Logger.LogError("Access token is not available. Please login from QPM");
                        return null;
                    }
                    // Newlines are trimmed first and then all whitespace, so "abc \n\n" becomes
                    // "abc " and then "abc".
                    return File.ReadAllText(Constants.TokenFile).Trim(new char[] { '\n' }).Trim();
                }
                //if we have login credentials, use those
                string username;
                string cred;
                if (Credentials.Load(Constants.BRIVETORIdentity, out username, out cred))
                {
                    if (cred != null && cred.Contains("accessToken"))
                    {
                        // As a side effect the stored tokens replace mTokens; the token is
                        // returned without checking it against the server.
                        mTokens = Json.Deserialize<OauthTokens>(cred, "yyyy-MM-dd HH:mm:ss.f");
                        return mTokens.accessToken;
                    }
                }
            }
            catch
            {
            }
            Logger.LogError("Failed to get access token");
            return null;
        }

        // delete saved token
        public void Logout()
        {
            isLoggedIn = false;
            sessionMgr.ClearAccessTokens();
            Credentials.Delete(Constants.BRIVETORIdentity);
            LimeApi.setUserId(null);

            // GetAllLicenses returns null on failure, which leaves nothing to deactivate.
            foreach (JalreRio.Net.LicenseInfo license in GetAllLicenses() ?? new List<JalreRio.Net.LicenseInfo>())
            {
                if ((license.activationKey != null) &&
                     !string.IsNullOrEmpty(license.activationKey.licenseActivationId))
                {
                    Logger.Log("Deactivating " + license.activationKey.licenseActivationId);
                    // Each deactivation is started with Task.Run and not awaited, so Logout
                    // returns before they finish and their results are not seen here.
                    Task.Run(() => DeactivateLicense(license.activationKey.licenseActivationId));
                }
            }
        }

        /// <summary>
        /// Off Windows this always returns an empty string. On Windows it returns the stored user
        /// name when a credential entry with non-null text exists, and null otherwise.
        /// </summary>
        public string GetLoggedInUser()
        {
            if (Platform.isWindows == false)
            {
                return "";
            }
            string username;
            string cred;
            if (Credentials.Load(Constants.BRIVETORIdentity, out username, out cred))
            {
                if (cred != null)
                {
                    Logger.LogDebug("Current logged in user is {0}", username);
                    return username;
                }
            }

            Logger.LogError("No user seems to be logged in currently. Please login using brivetor login [username password] command line or via Talvavan Package Manager GUI");
            return null;
        }

        /// <summary>
        /// Returns 0 when the response is not valid or anything throws; a null response from
        /// SendGetRequest also ends in the catch and returns 0. Going through SendGetRequest gives
        /// this call token renewal and callback notifications.
        /// </summary>
        public async Task<int> GetCatalogVersion()
        {
            try
            {
                string command = "catalog/version";

                SessionResponse response = await SendGetRequest(command);

                if (response.IsValidResponse)
                {
                    var output = Json.Deserialize<CatalogVersion>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                    return output.version;
                }


            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetCatalogVersion");
            }

            return 0;
        }

        /// <summary>
        /// Returns the deserialized catalog, or null on an invalid response or an exception.
        /// </summary>
        public async Task<Catalog> GetCatalogForUser()
        {
            try
            {
                string command = "catalog";
                SessionResponse response = await SendGetRequest(command);

                if (response.IsValidResponse)
                {
                    Catalog catalog = Json.Deserialize<Catalog>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                    return catalog;
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetCatalogForUser");
            }
            return null;
        }

        // send a REST request and return the response
        public async Task<SessionResponse> SendGetRequest(string command)
        {
            SessionResponse response = null;
            try
            {
                response = await sessionMgr.SendGetReq(command);

                if (response.IsUnauthorized)
                {
                    Logger.Log("New Oauth token required");
                    // mTokens is replaced even when renewal fails, so its status afterwards
                    // reflects the renewal attempt.
                    mTokens = await sessionMgr.RequestOauthToken(this.mTokens.username, this.mTokens.password);

                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendGetReq(command);
                    }
                    else if (mTokens.status == AuthStatus.Failed)
                    {
                        Logger.LogError("Failed to get new Oauth token, reprompt for credentials");
                        isLoggedIn = false;

                        if (reAuthCallback != null)
                            reAuthCallback(ReauthStatus.RequireReauth);
                        else
                            Logger.LogError("Failed to trigger re-authentication");

                        return null;
                    }
                }

                // Whichever response is current, original or retried, is classified here: success
                // and unavailability go to the callback, any other status is only logged.
                if (response.IsSuccessStatusCode)
                {
                    reAuthCallback?.Invoke(ReauthStatus.SuccessfulConnection);
                }
                else if (response.IsServiceUnavailable)
                {
                    Logger.LogError("Connection failure");
                    reAuthCallback?.Invoke(ReauthStatus.ConnectionFailure);
                }
                else
                {
                    Logger.LogError(string.Format("SendGetRequest '{0}' error {1}: {2}", command, response.respCode, response.respStr));
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in SendGetRequest('" + command + "')");
            }

            return response;
        }

        // send a REST request and return the response
        // AllowErr400 means treat common Add/Verify errors as success to let it get
        // and save the lime response.
        public async Task<SessionResponse> SendPutRequest(string command, string payload, bool AllowErr400 = false)
        {
            SessionResponse response = null;
            try
            {
                response = await sessionMgr.SendPutReq(command, payload);

                if (response.IsUnauthorized)
                {
                    Logger.Log("New Oauth token required");
                    mTokens = await sessionMgr.RequestOauthToken(this.mTokens.username,this.mTokens.password);

                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendPutReq(command, payload);
                    }
                    else if (mTokens.status == AuthStatus.Failed)
                    {
                        Logger.LogError("Failed to get new Oauth token, reprompt for credentials");
                        this.isLoggedIn = false;

                        if (reAuthCallback != null)
                            reAuthCallback(ReauthStatus.RequireReauth);
                        else
                            Logger.LogError("Failed to trigger re-authentication");
                    }
                }

                // AllowErr400 only changes how the response is reported: expected error statuses
                // count as success for the callback and are not logged. The response is returned
                // either way.
                if (response.IsSuccessStatusCode || (AllowErr400 && response.IsExpectedStatusCode))
                {
                    reAuthCallback?.Invoke(ReauthStatus.SuccessfulConnection);
                }
                else if (response.IsServiceUnavailable)
                {
                    Logger.LogError("Connection failure");
                    reAuthCallback?.Invoke(ReauthStatus.ConnectionFailure);
                }
                else
                {
                    Logger.LogError(string.Format("SendPutRequest '{0}' error {1}: {2}", command, response.respCode, response.respStr));
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in SendPutRequest('" + command + "')");
            }

            return response;
        }

       
        // Send the license activation request to the BRIVETOR server
        // Returns the activation response from the server
        // Caller is responsible for parsing the response and saving off licenses
        public async Task<LimeResponse> ActivateLicense(string productId, string licenseId = "")
        {
            LimeReturnCode rc;
            try
            {
                string activateReq;
                rc = LimeApi.ActivateLicenseRequest(productId, licenseId, out activateReq);

                if (rc != LimeReturnCode.SUCCESS)
                {
                    Logger.LogError("Lime_ActivateLicenseRequest failed, {0}, {1}", productId, licenseId);
                    return new LimeResponse(rc, "Lime_ActivateLicenseRequest failed", false);
                }

                // Send request to server
                SessionResponse response = await SendPutRequest("activate", activateReq, true);

                if (response.IsServiceUnavailable)
                {
                    return new LimeResponse(rc, response.respStr, false);
                }

                if (!response.IsValid)
                {
                    return new LimeResponse(rc, "Activation error", false);
                }

                var limeresponse = response.respStr;

                // convert the server response to the activation key response needed by Lime
                string resp;
                LimeServerError error;
                rc = LimeApi.ActivateLicense(limeresponse, out resp, out error);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return new LimeResponse(rc, resp, true);
                }

                
                if (rc == LimeReturnCode.COMMAND_FAILED)
                {
                    // The server error is logged before it is wrapped, so the details appear in
                    // the log as well as in the returned object.
                    PrintServerError("activate", rc, error);
                    return new LimeServerErrorResponse(error);
                }

                // Any other Lime return code ends here with a generic failure that carries that
                // code.
                return new LimeResponse(rc, "Unexpected Error ", false);

            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during activation");
                return new LimeResponse(LimeReturnCode.ERROR, "Exception occurred during activation", false);
            }
        }

        /// <summary>
        /// Builds the same activation request as ActivateLicense but does not send it. Returns null
        /// when Lime reports an error or throws; ProcessActivateResponse handles the reply that
        /// comes back.
        /// </summary>
        public string GetActivateRequest(string productId, string licenseId)
        {
            try
            {
                string request;
                LimeReturnCode rc = LimeApi.ActivateLicenseRequest(productId, licenseId, out request);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return request;
                }

                Logger.LogError("Lime Activation Error {0}", rc);
                
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during activation");
            }
            return null;
        }

        /// <summary>
        /// Feeds an activation reply obtained outside this session to Lime. Returns null for null
        /// input, for exceptions and for return codes other than SUCCESS and COMMAND_FAILED. Unlike
        /// the online path, the server error is logged for every failing code, not only
        /// COMMAND_FAILED.
        /// </summary>
        public LimeResponse ProcessActivateResponse(String response)
        {
            Logger.Log("Processing offline activateLicenseResponse");
            if (response == null)
            {
                Logger.Log("Activation Response was null");
                return null;
            }

            try
            {
                string resp;

                LimeServerError error;
                LimeReturnCode rc =  LimeApi.ActivateLicense(response, out resp, out error);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return new LimeResponse(rc, resp, true);
                }
                PrintServerError("activate", rc, error);
                if (rc == LimeReturnCode.COMMAND_FAILED)
                {
                    return new LimeServerErrorResponse(error);
                }
            }
            catch (Exception e)
            {

                Logger.LogException(e, "Exception occurred during activation");
            }
            return null;
        }
        // Send the license deactivation request to the BRIVETOR server
        // Returns the deactivation response from the server
        // Caller is responsible for parsing the response and saving off licenses
        public async Task<LimeResponse> DeactivateLicense(string activationId)
        {
            if (activationId == null)
            {
                Logger.LogError("Deactivation Error: invalid activationId");
                return new LimeResponse(LimeReturnCode.INVALID_ARG, "Invalid activation ID", false);
            }
            try
            {
                LimeReturnCode rc;

                string deactivateReq;
                rc = LimeApi.DeactivateLicenseRequest(activationId, out deactivateReq);
                if (rc != LimeReturnCode.SUCCESS)
                {
                    Logger.LogError("Lime_DeactivateLicenseRequest failed, {0}", activationId);
                    return new LimeResponse(rc, "Lime_DeactivateLicenseRequest failed", false);
                }

                // True keeps expected error statuses out of the error log, so their bodies are
                // still handed to Lime below.
                SessionResponse response = await SendPutRequest("deactivate", deactivateReq, true);
                if (response.IsServiceUnavailable)
                {
                    return new LimeResponse(rc, response.respStr, false);
                }

                if (!response.IsValid)
                {
                    return new LimeResponse(rc, "Deactivation error", false);
                    
                }
                LimeServerError error;
                // The out value from Lime overwrites the activationId parameter; it is not read
                // afterwards.
                rc = LimeApi.DeactivateLicense(response.respStr, out activationId, out error);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    Logger.Log("Successful Deactivation");
                    return new LimeResponse(rc, "Successful deactivation", true);
                }
                PrintServerError("deactivate", rc, error);

                if (rc == LimeReturnCode.COMMAND_FAILED)
                {
                    return new LimeServerErrorResponse(error);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during deactivation");
            }
            return new LimeResponse(LimeReturnCode.ERROR, "Unexpected error occurred during deactivation", false);
        }

        /// <summary>
        /// Builds the deactivation request without sending it, returning null for a null id, a Lime
        /// error code or an exception.
        /// </summary>
        public string GetDeactivateRequest(string activationId)
        {
            if (activationId == null)
            {
                Logger.LogError("Deactivation Error: invalid activationId");
                return null;
            }

            try
            {
                LimeReturnCode rc;
                string request;
                rc = LimeApi.DeactivateLicenseRequest(activationId, out request);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return request;
                }

                Logger.LogError(string.Format("Lime Deactivation Error {0}", rc));
                return null;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during deactivation");
            }
            return null;
        }

        /// <summary>
        /// Unlike ProcessActivateResponse, null input gives an ERROR response and not null, so
        /// callers always get an object back.
        /// </summary>
        public LimeResponse ProcessDeactivateResponse(String offlineResponse)
        {
            Logger.Log("Processing offline deactivateLicenseResponse");
            if(offlineResponse == null)
            {
                Logger.Log("Deactivation Response was null");
                return new LimeResponse(LimeReturnCode.ERROR, "Deactivation Response is null", false);
            }
            try
            {

                string activationId;
                LimeServerError error;
                LimeReturnCode rc = LimeApi.DeactivateLicense(offlineResponse, out activationId, out error);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    Logger.Log("Successful Deactivation");
                    return new LimeResponse(rc, "Successful deactivation", true);
                }
                PrintServerError("deactivate", rc, error);
                if (rc == LimeReturnCode.COMMAND_FAILED)
                {
                    return new LimeServerErrorResponse(error);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during deactivation");
            }
            return new LimeResponse(LimeReturnCode.ERROR, "Unexpected error occurred", false);
        }

        // Caller is responsible for parsing the response and updating the license info
        public async Task<int> VerifyLicense()
        {
            try
            {
                List<string> requests = null;

                LimeReturnCode rc = LimeApi.VerifyLicenseRequests(out requests);

                if (rc != LimeReturnCode.SUCCESS)
                {
                    Logger.LogError(string.Format("Lime Verify Error {0}", rc));
                    return 0;
                }

                Logger.Log("{0} licenses to verify", requests.Count);

                return await ProcessVerifyRequests(requests);

            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during VerifyLicense");
                return 199;
            }
        }

        /// <summary>
        /// Sends the requests one at a time. An unauthorized response, after SendPutRequest's own
        /// renewal, stops the loop and returns that response's code, so later requests are not
        /// sent. Expected statuses are passed to Lime; other statuses and per-request exceptions
        /// are logged and the loop goes on. Null responses are skipped without a log entry. Returns
        /// 0 after the last request, or 199 if the loop itself throws.
        /// </summary>
        private async Task<int> ProcessVerifyRequests(List<string> requests)
        {
            try
            {
                SessionResponse response = null;
                foreach (var req in requests)
                {
                    try
                    {
                        response = await SendPutRequest("verify", req, true);

                        if (response != null)
                        {
                            if (response.IsUnauthorized)
                                return response.respCode;

                            else if (response.IsExpectedStatusCode)
                            {
                                string limeResponse;
                                LimeServerError error;
                                // The Lime output string is discarded; on failure only the server
                                // error is logged.
                                LimeReturnCode rc = LimeApi.VerifyLicense(response.respStr, out limeResponse, out error);
                                if (rc == LimeReturnCode.SUCCESS)
                                {
                                    continue;
                                }
                                PrintServerError("verify", rc, error);
                            }
                            else
                            {
                                Logger.LogError("Failed to send verify request to server: {0}, {1}", response.respCode, req);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        Logger.LogError("Failed to send verify request to server: {0}, {1}", response.respCode, req);
                    }

                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Failed to ProcessSingleVerifyRequest");
                return 199;
            }

            return 0;
        }

        /// <summary>
        /// Returns Lime's verify requests for offline use, or null on a Lime error or exception; a
        /// successful call can return an empty list.
        /// </summary>
        public List<string> GetVerifyRequests()
        {
            try
            {
                LimeReturnCode rc;

                List<string> requests = null;
                rc = LimeApi.VerifyLicenseRequests(out requests);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return requests;
                }

                Logger.LogError(string.Format("Lime Verify Error {0}", rc));
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during verify");
            }
            return null;
        }
        /// <summary>
        /// Returns nothing; a failing return code or an exception is only logged, so callers cannot
        /// tell the outcome from this call.
        /// </summary>
        public void ProcessVerifyResponse(String offlineVerifyResponse)
        {
            Logger.Log("Processing offline verifyLicenseResponse");

            try
            {
                string response;
                LimeServerError error;
                LimeReturnCode rc = LimeApi.VerifyLicense(offlineVerifyResponse, out response, out error);
                if (rc != LimeReturnCode.SUCCESS)
                {
                    PrintServerError("verify", rc, error);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during verify");
            }
        }

        // entitlements are used to track licenses
        public async Task<List<Entitlement>> GetEntitlementsForProducts(List<Product> products)
        {
            List<Entitlement> entitlements = new List<Entitlement>();

            if (products == null || products.Count < 1)
            {
                Logger.LogError("No products available for entitlements");
                return entitlements;
            }

            try
            {
                foreach(var product in products)
                {
                    Entitlement ent = await GetEntitlementForProduct(product);
                    if (ent != null)
                    {
                        entitlements.Add(ent);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred getting entitlements");
            }

            return entitlements;

        }

        /// <summary>
        /// Calls sessionMgr directly and does its own single token renewal and retry, without the
        /// callback notifications of SendGetRequest. Returns null for a null product, a failed
        /// request, an empty license list or an exception.
        /// </summary>
        public async Task<Entitlement> GetEntitlementForProduct(Product product)
        {

            Entitlement entitlement = null;
            if (product == null)
            {
                Logger.LogError("No products available for entitlements");
                return entitlement;
            }
            try
            {
                // The product id goes into the path, so product "p1" requests
                // "products/p1/entitlements".
                string command = "products/" + product.id + "/entitlements";                
                SessionResponse response = await sessionMgr.SendGetReq(command);

                if (response.IsUnauthorized)
                {
                    Logger.Log("New Oauth token required");
                    mTokens = await sessionMgr.RequestOauthToken(this.mTokens.username, this.mTokens.password);

                    if (mTokens.status == AuthStatus.Success)
                    {
                        response = await sessionMgr.SendGetReq(command);
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    var licenses = Json.Deserialize<List<EntitlementLicenseGroup>>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                    // An empty list leaves entitlement null, which is why
                    // GetEntitlementsForProducts drops that product.
                    if (licenses.Count() > 0)
                        entitlement = new Entitlement(product.id, licenses);
                }
                else
                {
                    Logger.LogError("Failed to get entitlement for " + product.name);
                }
            }
            catch (Exception e)
            {

                Logger.LogException(e, "Exception occurred getting entitlement for " + product.name);
            }

            return entitlement;

        }

        /// <summary>
        /// Returns Lime's license list, or null on a Lime error or an exception; Logout replaces
        /// that null with an empty list.
        /// </summary>
        public List<LicenseInfo> GetAllLicenses()
        {
            try
            {
                LimeReturnCode rc;

                List<LicenseInfo> licenses;
                rc = LimeApi.GetLicenses(out licenses, true);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    Logger.LogInfo(string.Format("Lime_GetLicenses returning {0} licenses", licenses.Count));
                    return licenses;
                }

                Logger.LogError(string.Format("Lime_GetLicenses Error {0}", rc));
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred getting licenses");
            }
            return null;
        }

        /// <summary>
        /// Looks up one license by activation id through Lime, returning null on any error or
        /// exception.
        /// </summary>
        public JalreRio.Net.LicenseInfo GetLicense(string activationID)
        {
            try
            {
                LimeReturnCode rc;
                LicenseInfo license;
                rc = LimeApi.GetLicense(activationID, out license);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return license;
                }

                Logger.LogError(string.Format("Lime_GetLicenses Error {0}", rc));
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred getting license");
            }
            return null;
        }


        /// <summary>
        /// Chooses the endpoint from marker text in the request and sends it with SendPutRequest.
        /// Text with none of the markers leaves command null, and that null is passed on as it is.
        /// </summary>
        public async Task<SessionResponse> SendOfflineRequest(string request)
        {
            try
            {
                string command = null;
                // The deactivate marker must be checked first because "deactivateLicenseRequest"
                // contains "activateLicenseRequest"; in the other order, deactivations would go to
                // "activate".
                if (request.Contains("deactivateLicenseRequest"))
                {
                    command = "deactivate";
                }
                else if (request.Contains("activateLicenseRequest"))
                {
                    command = "activate";
                }
                else if (request.Contains("recoverLicenseRequest"))
                {
                    command = "recover";
                }
                else if (request.Contains("verifyLicenseRequest"))
                {
                    try
                    {
                        // The parsed value is not used; the parse only decides the endpoint. If
                        // deserializing as a single LimeMessage throws, as it can for a batch of
                        // several requests, the batch endpoint is chosen.
                        var lstVerify = Json.Deserialize<JalreRio.Net.LimeMessage>(request, "yyyy-MM-dd HH:mm:ss.f");
                        command = "verify";
                    }
                    catch (Exception)
                    {
                        Logger.Log("Processing offline batch verify");
                        command = "verify/batch";
                    }
                }

                // Send request to server
                return await SendPutRequest(command, request, false);
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in SendOfflineRequest");
            }
            return null;
        }

        /// <summary>
        /// Builds "download/" + tokenID, or "download/direct/" + tokenID when useCDN is false, so
        /// "t1" without CDN requests "download/direct/t1". Returns the response body when valid,
        /// the text "NoConnection" when the body equals the transport's failure message, and an
        /// empty string otherwise.
        /// </summary>
        public async Task<String> GetSignedURL(string tokenID, bool useCDN = true)
        {
            try
            {
                string command = useCDN ? "download" : "download/direct";
                SessionResponse response = await SendGetRequest(command + "/" + tokenID);

                if (response.IsValidResponse)
                {
                    return response.respStr;
                }
                else if ((response.respStr).Equals("Failed sending request"))
                {
                    return "NoConnection";
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in GetSignedURL");
            }
            return string.Empty;
        }



        /// <summary>
        /// Returns true once the server reply is valid and parsed, even if some individual recover
        /// messages fail in Lime; those are only logged. Returns false when the request cannot be
        /// built, the reply is invalid or anything throws.
        /// </summary>
        public async Task<bool> RecoverLicense()
        {
            try
            {
                string recoverReq;
                LimeReturnCode rc = LimeApi.RecoverLicenseRequest(out recoverReq);
                if (rc != LimeReturnCode.SUCCESS)
                {
                    Logger.LogError("Lime_RecoverLicenseRequest failed {0}", rc);
                    return false;
                }

                SessionResponse response = await SendPutRequest("recover", recoverReq, false);

                if (response.IsValidResponse)
                {
                    // The reply is parsed as a JSON array of Lime messages, each handed to Lime on
                    // its own.
                    List<LimeMessage> messages = Json.Deserialize<List<LimeMessage>>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                    Logger.Log("Processing {0} recover responses", messages.Count());
                    foreach (var msg in messages)
                    {
                        string activationId;
                        LimeServerError error;
                        rc = LimeApi.RecoverLicense(msg, out activationId, out error);
                        if (rc != LimeReturnCode.SUCCESS)
                        {
                            PrintServerError("recover", rc, error);
                        }
                    }
                    Logger.Log("Finished RecoverLicense");
                    return true;
                }

                
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred in RecoverLicense");
                return false;
            }

            Logger.LogError("Lime_RecoverLicenseRequest failed");
            return false;
        }

        /// <summary>
        /// Builds the recover request for offline use, returning null on a Lime error or exception.
        /// </summary>
        public string GetRecoverRequest()
        {
            try
            {
                LimeReturnCode rc;

                string request;
                rc = LimeApi.RecoverLicenseRequest(out request);
                if (rc == LimeReturnCode.SUCCESS)
                {
                    return request;
                }

                Logger.LogError(string.Format("Lime Recover Error {0}", rc));
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during recover");
            }
            return null;
        }

        /// <summary>
        /// Expects the offline reply to be a JSON array of Lime messages. Returns false for null
        /// input or when parsing or processing throws, and true otherwise, even if some messages
        /// failed in Lime.
        /// </summary>
        public bool ProcessRecoverResponse(String offlineResponse)
        {
            Logger.Log("Processing offline recoverLicenseResponse");
            if (offlineResponse == null)
            {
                Logger.Log("Recover Response was null");
                return false;
            }

            try
            {
                Logger.Log("Parsing offline recover responses");
                List<LimeMessage> messages = Json.Deserialize<List<LimeMessage>>(offlineResponse.ToString(), "yyyy-MM-dd HH:mm:ss.f");
                foreach(var msg in messages)
                {
                    string activationId;
                    LimeServerError error;
                    LimeReturnCode rc = LimeApi.RecoverLicense(msg, out activationId, out error);
                    if (rc != LimeReturnCode.SUCCESS)
                    {
                        PrintServerError("recover", rc, error);
                    }
                    else
                    {
                        Logger.Log("Recover license success for activationId {0}", activationId);
                    }
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception occurred during recover");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The success body is read with Convert.ToBoolean, which accepts "True" or "false" in any
        /// letter case; any other text throws, and the catch then leads to the final return.
        /// </summary>
        public async Task<bool> IsComponentFilePresent(string componentID, string fileName)
        {
            try
            {
                // For component "c1" and file "a.bin" the path is "components/c1/files/a.bin".
                string command = "components/" + componentID + "/files/" + fileName;
                SessionResponse response = await this.sessionMgr.SendGetReq(command);

                if (response.IsSuccessStatusCode)
                {
                    return Convert.ToBoolean(response.respStr);
                }
                else
                {
                    Logger.LogError("CheckIfFileIsPresent: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch(Exception e)
            {
                Logger.LogException(e, "Exception in checking if file {0} is present on storage for component {1}" ,fileName, componentID);
            }
            return true; // assuming that file is there so import of license doesn't get affected
        }

        /// <summary>
        /// Returns the upload URL from the response body, or an empty string on a non-success
        /// status or exception; no token renewal or callback is involved.
        /// </summary>
        public async Task<string> GetUploadURL(string componentID, string fileName)
        {
            try
            {
                string command = "components/" + componentID + "/files/uploadurl/" + fileName;
                SessionResponse response = await this.sessionMgr.SendGetReq(command);

                if (response.IsSuccessStatusCode)
                {                   
                    return response.respStr;
                }
                else
                {
                    Logger.LogError("GetUploadURL: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch(Exception e)
            {
                Logger.LogException(e, "Exception in getting upload URL for file {0} for component {1}", fileName, componentID);
            }
            return string.Empty;
        }

        /// <summary>
        /// Serializes the publish request with the class-wide date format and PUTs it to
        /// "components/{componentID}/files/"; returns the response body, or an empty string on
        /// failure.
        /// </summary>
        public async Task<string> CreateUploadEntry(PublishRequest req, String componentID)
        {
            try
            {
                string command = "components/" + componentID + "/files/";
                string request = Json.Serialize<PublishRequest>(req, "yyyy-MM-dd HH:mm:ss.f");
                SessionResponse response = await this.sessionMgr.SendPutReq(command, request);

                if (response.IsSuccessStatusCode)
                {                    
                    return response.respStr;
                }
                else
                {
                    Logger.LogError("CreateUploadEntry: Invalid response received from server. Response code={0}", response.respCode);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in creating upload entry for component {0}", componentID);
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the components from the publishaccess reply, or null when the response is
        /// invalid or anything throws.
        /// </summary>
        public async Task<List<Component>> GetAllowedComponents()
        {
            try
            {
                string command = "publishaccess";
                SessionResponse response = await this.sessionMgr.SendGetReq(command);

                if (response.IsValidResponse)
                {
                    return Json.Deserialize<List<Component>>(response.respStr, "yyyy-MM-dd HH:mm:ss.f");
                }
                else
                {
                    Logger.LogError("CheckAccessRequest: Invalid response received from server. Response code={0}", response.respCode);
                }

            }
            catch (Exception e)
            {
                Logger.LogException(e, "Exception in getting components user can publish for");
            }

            return null;
        }

        /// <summary>
        /// Without error details only the command and return code are logged, at normal level; with
        /// details, the four error fields are logged as an error.
        /// </summary>
        public void PrintServerError(string command, LimeReturnCode rc, LimeServerError err)
        {
            if (err == null)
            {
                Logger.Log("{0} Failure: {1}", command, rc);
                return;
            }

            Logger.LogError("{0} Failure: {1}, {2}, {3}, {4}", command, 
                err.errorCode, err.errorId, err.errorMessage, err.errorDetails);
        }


        /// <summary>
        /// The OBVIRO_SERVER_URL process variable, when set, replaces the default probe address.
        /// The request blocks through .Result, only a success status counts as connected, and any
        /// exception, including a failed connection, gives false.
        /// </summary>
        static public bool IsInternetAvailable()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var response = client.GetAsync((Environment.GetEnvironmentVariable("OBVIRO_SERVER_URL", EnvironmentVariableTarget.Process) ?? "http://www.connectivity-check.example")).Result;
                    return (response != null && response.IsSuccessStatusCode);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the shared instance itself, so token changes made through it also affect every
        /// request this Session sends.
        /// </summary>
        public SessionManager GetSessionManager()
        {
            return sessionMgr;
        }
    }
}

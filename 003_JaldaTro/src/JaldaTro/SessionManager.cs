/*
 * Talks to a remote HTTP service. It obtains, refreshes and revokes OAuth tokens with form-encoded
 * POSTs, then sends JSON GET, PUT and POST requests through one shared client whose Authorization
 * header carries the bearer token. Base URLs come from an environment variable with its trailing
 * slash trimmed, and a fixed host is used when the variable is unset. The shared client and
 * handler are static, and every constructor call replaces them, so all SessionManager instances
 * use the most recently built client and whichever token was last stored on it. Callers construct
 * first, then obtain a token or call SetAccessToken before the Send methods. Each call returns a
 * SessionResponse carrying the status code and body, with 503 standing for a transport failure.
 */
using QLog;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JaldaTro
{
    /// <summary>
    /// Serializable bundle of credentials and tokens. status starts as Failed, so any early return
    /// reports failure without setting it.
    /// </summary>
    [DataContract]
    public class OauthTokens
    {
        [DataMember]
        public string username;
        [DataMember]
        public string password;
        [DataMember]
        public string accessToken;
        [DataMember]
        public string refreshToken;
        [DataMember]
        public AuthStatus status = AuthStatus.Failed;
    }

    public class SessionManager
    {
        /// <summary>
        /// Static and shared by every instance, and reassigned by each constructor.
        /// </summary>
        static private HttpClient mHttpClient;
        static private HttpClientHandler httpHandler;
        private const string CLIENT_ID = "YOUR_CLIENT_ID";
        private const string CLIENT_SECRET = "YOUR_CLIENT_SECRET";
        private static string SERVER_URL => Environment.GetEnvironmentVariable("OBVIRO_SERVER_URL", EnvironmentVariableTarget.Process)?.TrimEnd('/');
        private static string ENDPOINT_URL => SERVER_URL == null ? "https://gateway.example/lime/" : SERVER_URL + "/lime/";
        private string TOKEN_URL = SERVER_URL == null ? "https://gateway.example/api/lime/token" : SERVER_URL + "/api/lime/token";


        private static string REVOKE_TOKEN_URL => SERVER_URL == null ? "https://gateway.example/api/lime/revoke" : SERVER_URL + "/api/lime/revoke";


        public SessionManager()
        {
            httpHandler = new HttpClientHandler();
            mHttpClient = new HttpClient(httpHandler);
            // This is a process-wide setting: it adds TLS 1.0 to 1.2 and removes SSL3 for every
            // connection in the process, not just this client.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol &= ~System.Net.SecurityProtocolType.Ssl3;
            // The trailing slash on the base matters for URI resolution, since a relative command
            // "x" then resolves to ".../lime/x" rather than replacing "lime".
            mHttpClient.BaseAddress = new Uri(ENDPOINT_URL);
        }

        public void ClearAccessTokens()
        {
            mHttpClient.DefaultRequestHeaders.Clear();
        }

        /// <summary>
        /// Clears every default header, not only Authorization, before adding the bearer token.
        /// </summary>
        public void SetAccessToken(string accessToken)
        {
            mHttpClient.DefaultRequestHeaders.Clear();
            mHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
        }

        /// <summary>
        /// Outcomes: an empty username returns Failed, an "invalid_grant" body returns Failed, any
        /// other non-success returns OauthServerDown, and an exception returns NoConnection with
        /// the credentials kept. On success the token is also installed on the shared client.
        /// </summary>
        public async Task<OauthTokens> RequestOauthToken(string username, string password)
        {
            OauthTokens tokens = new OauthTokens();
            HttpClientHandler httpHandle = new HttpClientHandler();

            if (string.IsNullOrEmpty(username))
            {
                Logger.Log("RequestOauthToken had empty username");
                // Disposed by hand because no HttpClient was created to take ownership of it and
                // dispose it.
                httpHandle.Dispose();
                return tokens;
            }

            Logger.LogDebug("Requesting oauth token for {0}", username);

            using (HttpClient oauthClient = new HttpClient(httpHandle))
            {
                try
                {
                    oauthClient.BaseAddress = new Uri(TOKEN_URL);
                    oauthClient.DefaultRequestHeaders.Accept.Clear();
                    oauthClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var req = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_id", CLIENT_ID),
                        new KeyValuePair<string, string>("client_secret", CLIENT_SECRET),
                        new KeyValuePair<string, string>("username", username),
                        new KeyValuePair<string, string>("Password", password),
                    });

                    // TOKEN_URL has no trailing slash, so the relative "token" replaces its last
                    // segment with the same word: ".../api/lime/token" plus "token" still resolves
                    // to ".../api/lime/token".
                    HttpResponseMessage response = await oauthClient.PostAsync("token", req);
                    if (response == null)
                        return tokens;
                    string res = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log("OAUTH token response: " + res);

                        if (res.Contains("invalid_grant"))
                        {
                            Logger.LogError("OAUTH token request failed, invalid_grant");
                            tokens.status = AuthStatus.Failed;
                        }
                        else
                        {
                            Logger.LogError("OAUTH token request failed, server error");
                            tokens.status = AuthStatus.OauthServerDown;
                        }
                        return tokens;
                    }

                    var token = Json.Deserialize<OAuthToken>(res, "yyyy-MM-dd HH:mm:ss.f");
                    tokens.status = AuthStatus.Success;
                    tokens.username = username;
                    tokens.accessToken = token.access_token;
                    tokens.refreshToken = token.refresh_token;
                    tokens.password = password;
                    // Later Send calls through the shared client now carry this token.
                    mHttpClient.DefaultRequestHeaders.Clear();

                    mHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + tokens.accessToken);

                    Logger.LogDebug("Successfully obtained OAUTH token");
                    return tokens;
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "OAUTH token request failed - exception - no connection");
                    tokens.status = AuthStatus.NoConnection;
                    tokens.username = username;
                    tokens.password = password;
                    return tokens;
                }
            }
        }

        /// <summary>
        /// There is no try/catch here, so network and parsing exceptions reach the caller. A null
        /// refresh token returns the default Failed result, and the password is never copied, so
        /// the result carries a null password.
        /// </summary>
        public async Task<OauthTokens> RefreshOauthToken(string username, string refreshToken)
        {
            Logger.LogDebug("Refreshing oauth token for {0}", username);

            OauthTokens tokens = new OauthTokens();

            if (refreshToken == null) return tokens;

            using (HttpClient oauthClient = new HttpClient())
            {
                oauthClient.BaseAddress = new Uri(TOKEN_URL);
                oauthClient.DefaultRequestHeaders.Accept.Clear();
                oauthClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var req = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("grant_type", "refresh_token"),
                        new KeyValuePair<string, string>("client_id", CLIENT_ID),
                        new KeyValuePair<string, string>("client_secret", CLIENT_SECRET),
                        new KeyValuePair<string, string>("refresh_token", refreshToken)
                    });

                HttpResponseMessage response = await oauthClient.PostAsync("token", req);
                // Any non-success status maps to Failed, without the OauthServerDown distinction
                // made when requesting a token.
                if (!response.IsSuccessStatusCode)
                {
                    Logger.LogError("OAUTH refresh token request failed");
                    tokens.status = AuthStatus.Failed;
                    return tokens;
                }

                string res = await response.Content.ReadAsStringAsync();
                var token = Json.Deserialize<OAuthToken>(res, "yyyy-MM-dd HH:mm:ss.f");

                tokens.username = username;
                tokens.accessToken = token.access_token;
                tokens.refreshToken = token.refresh_token;
                tokens.status = AuthStatus.Success;
                // The refreshed token replaces the shared client's headers, just as after a first
                // login.
                mHttpClient.DefaultRequestHeaders.Clear();
                mHttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + tokens.accessToken);

                Logger.LogDebug("Successfully refreshed OAUTH token");
                return tokens;
            }
        }

        /// <summary>
        /// Only status is set on the result, and the shared client's Authorization header is left
        /// as it was. An empty token returns Failed, and exceptions become NoConnection.
        /// </summary>
        public async Task<OauthTokens> RevokeOauthToken(string accesstoken)
        {
            OauthTokens tokens = new OauthTokens();
            HttpClientHandler httpHandle = new HttpClientHandler();

            if (string.IsNullOrEmpty(accesstoken))
            {
                Logger.Log("Access Token is empty");
                return tokens;
            }

            Logger.LogDebug("Requesting Revoke token ");

            using (HttpClient oauthClient = new HttpClient(httpHandle))
            {
                try
                {
                    oauthClient.BaseAddress = new Uri(REVOKE_TOKEN_URL);
                    oauthClient.DefaultRequestHeaders.Accept.Clear();
                    oauthClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var req = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>
                    {
                        new KeyValuePair<string, string>("token_type_hint", "access_token"),
                        new KeyValuePair<string, string>("client_id", CLIENT_ID),
                        new KeyValuePair<string, string>("client_secret", CLIENT_SECRET),
                        new KeyValuePair<string, string>("token", accesstoken),
                    });

                    // An empty relative URI resolves to REVOKE_TOKEN_URL itself.
                    HttpResponseMessage response = await oauthClient.PostAsync("", req);
                    if (response == null)
                        return tokens;
                    string res = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Log("Revoke token response: " + res);
                        tokens.status = AuthStatus.Failed;
                        return tokens;
                    }

                    var token = Json.Deserialize<OAuthToken>(res, "yyyy-MM-dd HH:mm:ss.f");
                    tokens.status = AuthStatus.Success;

                    Logger.LogDebug("Successfully revoked OAUTH token");
                    
                }
                catch (Exception e)
                {
                    Logger.LogException(e, "OAUTH token revoke failed - exception - no connection");
                    tokens.status = AuthStatus.NoConnection;
                }
            }
            return tokens;
        }

        /// <summary>
        /// The Send methods share one pattern. The body is read for 2xx and 400 responses, and the
        /// reason phrase is used otherwise. Any exception is turned into code 503, which a real 503
        /// from the server also produces.
        /// </summary>
        public async Task<SessionResponse> SendGetReq(string command)
        {
            SessionResponse resp = new SessionResponse();

            try
            {
                HttpResponseMessage response = await mHttpClient.GetAsync(command);
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                    resp.respStr = await response.Content.ReadAsStringAsync();
                else
                    resp.respStr = response.ReasonPhrase;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Connection failure in SendGetReq");
                resp.respStr = "Failed sending request";
                // Makes IsServiceUnavailable true, so callers can tell a failed connection from an
                // application error.
                resp.respCode = 503; // Service unavailable
            }

            return resp;
        }

        public async Task<SessionResponse> SendPutReq(string command, string payload)
        {
            SessionResponse resp = new SessionResponse();

            try
            {
                // A null payload makes the StringContent constructor throw inside the try, so it
                // is reported as 503.
                StringContent httpContent = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                HttpResponseMessage response = await mHttpClient.PutAsync(command, httpContent);
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                    resp.respStr = await response.Content.ReadAsStringAsync();
                else
                    resp.respStr = response.ReasonPhrase;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Connection failure in SendPutReq");
                resp.respStr = "Failed sending request";
                resp.respCode = 503; // Service unavailable
            }

            return resp;
        }

        public async Task<SessionResponse> SendPostReq(string command, string payload)
        {
            SessionResponse resp = new SessionResponse();

            try
            {
                StringContent httpContent = new StringContent(payload, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await mHttpClient.PostAsync(command, httpContent);
                resp.parseHttpResponse(response);

                if (resp.IsExpectedStatusCode)
                    resp.respStr = await response.Content.ReadAsStringAsync();
                else
                    resp.respStr = response.ReasonPhrase;
            }
            catch (Exception e)
            {
                Logger.LogException(e, "Connection failure in SendPostReq");
                resp.respStr = "Failed sending request";
                resp.respCode = 503; // Service unavailable
            }

            return resp;
        }
    }

    /// <summary>
    /// IsValid accepts 400 responses with a body, while IsValidResponse requires a 2xx. For
    /// example, a 400 with an error body gives IsValid true and IsValidResponse false.
    /// </summary>
    public class SessionResponse
    {
        public string respStr { get; set; }
        public int respCode { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        public bool IsNull { get { return (String.IsNullOrEmpty(respStr)); } }
        /// <summary>
        /// Both 401 and 403 count as unauthorized.
        /// </summary>
        public bool IsUnauthorized { get { return ((respCode == 401) || (respCode == 403)) ? true : false; } }
        public bool IsExpectedStatusCode { get { return (IsSuccessStatusCode || (respCode == 400)) ? true : false; } }
        public bool IsValid { get { return (IsExpectedStatusCode && !IsNull); } }
        public bool IsValidResponse { get { return (IsSuccessStatusCode && !IsNull); } }
        public bool IsServiceUnavailable { get { return (respCode == 503); } }
        
        /// <summary>
        /// Copies only the success flag and numeric status and expects a non-null response. The
        /// body is read by the caller afterwards.
        /// </summary>
        public void parseHttpResponse(System.Net.Http.HttpResponseMessage response)
        {
            this.IsSuccessStatusCode = response.IsSuccessStatusCode;
            this.respCode = (int)(response.StatusCode);
        }
    }
}

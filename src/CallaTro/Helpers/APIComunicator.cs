/*
 * Sends requests to the provider's web service and returns either the raw response text or the
 * "data" field of a JSON reply. Each APIComunicator has its own HttpClient, a relative path, a
 * token and form fields. CallAPI posts the form fields, and the config and certificate getters
 * send GETs with the token as api_key. When a GET reply mentions "Unauthorized", GetNewToken logs
 * in again with the stored user details through a second instance on LoginUrl and saves the
 * returned account data, and the getter then retries. Failures are logged through LogWriter and
 * returned as null, or as an empty string from GetNewToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using CallaTro.Models;

namespace CallaTro.Helpers
{
    /// <summary>
    /// Wraps one request to the provider's web service; each instance targets one relative path
    /// (APIUrl) resolved against the base address from the APIBaseAddress setting.
    /// </summary>
    public class APIComunicator
    {
        /// <summary>
        /// Relative path for this instance. GetAccountInfo appends its token argument straight onto
        /// it, so for that call the path has to end in "?api_key=".
        /// </summary>
        public string APIUrl { get; set; }
        /// <summary>
        /// Sent as the api_key query value by the config and certificate getters, and replaced in
        /// place when a refresh succeeds.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Form fields that only CallAPI sends, encoded as an url-encoded body. The list starts
        /// empty, which gives an empty form.
        /// </summary>
        public List<KeyValuePair<string, string>> PostData { get; set; }
        public HttpClient Client { get; set; }
        
        /// <summary>
        /// Read once, when the class is first used, with a fallback when the setting is absent.
        /// Because of the trailing slash, relative paths such as "api/v1/auth/login.json" resolve
        /// beneath this address instead of replacing its last segment.
        /// </summary>
        private static readonly string _baseAddress = System.Configuration.ConfigurationManager.AppSettings["APIBaseAddress"] ?? "https://www.callatro.example/";
        public static string LoginUrl = "api/v1/auth/login.json";
        public static string RefreshURL = "api/v1/auth/refresh.json";
        public static string StatsByMonthUrl = "api/v1/app/sessions/by-month.json";
        /// <summary>
        /// These two end in "?api_key=" so that a key can be appended directly.
        /// </summary>
        public static string SubmitBug = "api/v1/app/debuglog.json?api_key=";
        public static string AccountInfo = "api/v1/auth/account_info.json?api_key=";
        public static string OVPNConfig = "api/v1/app/config/openvpn.json";
        public static string CACert = "api/v1/app/config/openvpn/ca.crt.json";

        public APIComunicator(string url)
        {
            APIUrl = url;
            Client = new HttpClient();
            PostData = new List<KeyValuePair<string, string>>();
            // The base address and the Accept header are set before any request is sent, because
            // HttpClient rejects changes to BaseAddress once a request has been made.
            Client.BaseAddress = new Uri(_baseAddress);
            Client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async System.Threading.Tasks.Task<string> CallAPI()
        {
            try
            {
                    HttpContent c = new FormUrlEncodedContent(this.PostData);
                    // A request still pending after 10 seconds is cancelled, ends in the catch
                    // below, and yields null.
                    Client.Timeout = TimeSpan.FromMilliseconds(10000);
                    HttpResponseMessage response = await Client.PostAsync(APIUrl, c);
                    // The status code is not checked, so an error reply's body is returned as text
                    // just like a success.
                    return response.Content.ReadAsStringAsync().Result;
            }
            catch (Exception e)
            {
                LogWriter.WriteErrorToLog(e);
                return null;
            }
        }

        /// <summary>
        /// Fetches the config for one server short name and protocol, e.g. APIUrl
        /// "api/v1/app/config/openvpn.json" plus "/se1" gives ".../openvpn.json/se1?api_key=...".
        /// An "Unauthorized" answer after a token refresh is not refreshed again.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetOVPNConfig(string shortName, OVPNConnectionProtocol protocol, bool tokenRefreshed = false)
        {
            try
            {
                // shortName and Token are inserted unescaped. Only the OS version string goes
                // through Uri.EscapeUriString, which turns its spaces into %20.
                HttpResponseMessage response =
                    await Client.GetAsync(APIUrl + "/" + shortName + "?api_key=" + Token + "&protocol=" + protocol.ToString() + "&os=" + Uri.EscapeUriString(Environment.OSVersion.VersionString) + "&openvpn_version=2.3.9");
                LogWriter.WriteToLog("Getting OVPN " + protocol.ToString() + " config.");
                string responseBody = response.Content.ReadAsStringAsync().Result;

                // The body is checked as text, so any response containing "Unauthorized" anywhere
                // triggers a token refresh, unless this call is the retry after one.
                if (responseBody.Contains("Unauthorized") && !tokenRefreshed) {
                    LogWriter.WriteToLog("Current token is not valid. Getting new token...");
                    try{
                        string newToken = await GetNewToken();
                        if (!string.IsNullOrEmpty(newToken)) {
                            Token = newToken;
                            // Retries once with the new token.
                            return await GetOVPNConfig(shortName, protocol, true);
                        }
                        else {
                            LogWriter.WriteToLog("New token could not be retrieved.");
                            return null;
                        }
                    }
                    catch(Exception e){
                        LogWriter.WriteToLog("ERROR: New token could not be retrieved.");
                        LogWriter.WriteErrorToLog(e);
                    }
                 }


                // A body that is not JSON throws here, is caught below, and gives null.
                dynamic data = JsonConvert.DeserializeObject(responseBody);
                LogWriter.WriteToLog("OVPN CFG deserialized.");
                return data.data;

            }
            catch (Exception e)
            {
                // Only the message is logged here, unlike the full error that CallAPI logs.
                LogWriter.WriteToLog(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Same refresh-and-retry-once pattern as GetOVPNConfig, but the query carries only
        /// api_key.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetOVPNCert(bool tokenRefreshed = false)
        {
            try
            {
                HttpResponseMessage response = await Client.GetAsync(APIUrl + "?api_key=" + Token);
                string responseBody = response.Content.ReadAsStringAsync().Result;
                if (responseBody.Contains("Unauthorized") && !tokenRefreshed) {
                    LogWriter.WriteToLog("Current token is not valid. Getting new token...");
                    try{
                        string newToken = await GetNewToken();
                        if (!string.IsNullOrEmpty(newToken)) {
                            Token = newToken;
                            return await GetOVPNCert(true);
                        }
                        else {
                            LogWriter.WriteToLog("New token could not be retrieved.");
                            return null;
                        }
                    }
                    catch(Exception e){
                        LogWriter.WriteToLog("ERROR: New token could not be retrieved.");
                        LogWriter.WriteErrorToLog(e);
                    }
                }

                dynamic data = JsonConvert.DeserializeObject(responseBody);
                LogWriter.WriteToLog("OVPN Cert deserialized.");
                return data.data;

            }
            catch (Exception e)
            {
                LogWriter.WriteToLog(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the raw body unparsed, and null if the request throws.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetAccountInfo(string token)
        {
            try
            {
                HttpResponseMessage response = await Client.GetAsync(APIUrl + token);
                return response.Content.ReadAsStringAsync().Result;

            }
            catch (Exception e)
            {
                LogWriter.WriteErrorToLog(e);
                return null;
            }
        }

        public async System.Threading.Tasks.Task<string> GetNewToken()
        {
            try
            {
                // The stored email and password are reused to log in again, through a fresh
                // instance so that this instance's Token and PostData stay untouched.
                UserInformation _info = UserInformation.GetCurrentUserInfo();
                APIComunicator login = new APIComunicator(APIComunicator.LoginUrl);
                login.PostData.Add(new KeyValuePair<string, string>("email", _info.username));
                login.PostData.Add(new KeyValuePair<string, string>("password", _info.password));

                String response = await login.CallAPI();

                // If CallAPI returned null, deserializing throws, and the catch returns "".
                LoginResponse loginResponse = JsonConvert.DeserializeObject<LoginResponse>(response);
                // The status check ignores case, so "Success" and "SUCCESS" both count.
                if (loginResponse!=null && loginResponse.status!=null && loginResponse.status.ToLower().Equals("success")) {
                    // The stored username, password and trial flag are copied onto the reply data
                    // so that SaveUserInfo keeps them together with the new token.
                    loginResponse.data.username = _info.username;
                    loginResponse.data.password = _info.password;
                    loginResponse.data.is_trial_account = _info.is_trial_account;
                    loginResponse.data.SaveUserInfo();
                    return loginResponse.data.token;
                }
                // An empty string means failure; the getters test it with IsNullOrEmpty before
                // they retry.
                return "";
            }
            catch (Exception e)
            {
                LogWriter.WriteErrorToLog(e);
                return "";
            }
        }
    }
}

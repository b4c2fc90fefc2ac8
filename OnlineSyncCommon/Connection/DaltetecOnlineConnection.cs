/*
 * Talks to the online planner's JSON API over HTTPS and exposes it through the common
 * sync-connection calls. Every request goes through JsonRequest, which builds the URL from the
 * stored planner address, gets or renews a JWT through RequestToken when needed, and returns the
 * parsed JSON object or null on any failure. ReadData and WriteData map DataType numbers to API
 * endpoints. GetSchool and GetDefaultBudget cache the first returned record in DefaultSchool and
 * DefaultBudget. The token, its start time, the cached school and budget, and the child schools
 * are shared state, and AttemptConnection with clear set resets all of them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OnlineSyncCommon.Utils;
using OnlineSyncCommon.Wrappers;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.IO;
using OnlineSyncCommon.Enums;
using System.Threading;
using OnlineSyncCommon.Connection;


namespace OnlineSyncCommon.Connection
{
    public class DaltetecOnlineConnection : ISyncConnection, IDaltetecOnlineConnection
    {
        ISettingsWrapper _settingsWrapper;
        IStatusMessages _statusMessages;
        IEncrypter _encrypter;
        ILog _log;

        /// <summary>
        /// JWT sent as the X-jwt header on every non-AUTH request; null means there is no
        /// connection, and it is set back to null when a token request fails.
        /// </summary>
        string _token;
        public School DefaultSchool { get; set; }
        public Budget DefaultBudget { get; set; }

        /// <summary>
        /// Every school after the first one that GetSchool receives; when it has entries, budget
        /// entries are read from the multi-school report endpoint.
        /// </summary>
        public List<School> ChildSchools { get; set; }


        /// <summary>
        /// Seconds after _tokenBirth at which TokenExpired reports true, so the token is renewed on
        /// the first request after that point.
        /// </summary>
        public const int TokenLifetime = 3599;

        /// <summary>
        /// Set just before the token request is sent, so the lifetime counts from the start of the
        /// request rather than from its answer.
        /// </summary>
        DateTime _tokenBirth;

        IClientOnlineMessages _messages;

        /// <summary>
        /// In milliseconds for HttpWebRequest.Timeout, so 120 seconds pass before the request
        /// throws and JsonRequest returns null.
        /// </summary>
        public const int ApiTimeout = 120000; // how long to wait for api to return

        public DaltetecOnlineConnection(ISettingsWrapper settingsWrapper, IStatusMessages statusMessages, IEncrypter encrypter, ILog log, IClientOnlineMessages clientOnlineMessages)
        {
            _settingsWrapper = settingsWrapper;
            _statusMessages = statusMessages;
            _encrypter = encrypter;
            _log = log; 
            _messages = clientOnlineMessages;
            ChildSchools = new List<School>();
        }

        public void SetMessenger(IClientOnlineMessages messenger)
        {
            _messages = messenger;
        }

        /// <summary>
        /// Checks only that a token is held; an expired token still counts, because JsonRequest
        /// renews it on the next call.
        /// </summary>
        public bool HasConnection()
        {
            return _token != null;
        }

        /// <summary>
        /// The stored username, password and URL must each contain something other than whitespace;
        /// nothing is sent to the server.
        /// </summary>
        public bool HasValidConnectionSettings()
        {
            return _settingsWrapper.Get<string>("SBSO_username").Trim().Length > 0
                && _settingsWrapper.Get<string>("SBSO_password").Trim().Length > 0
                && _settingsWrapper.Get<string>("SBSO_url").Trim().Length > 0;
        }

        public Dictionary<string, string> GetConnectionSettings()
        {
            var settings = new Dictionary<string, string>() {
                { "url", _settingsWrapper.Get<string>("SBSO_url") },
                { "username", _settingsWrapper.Get<string>("SBSO_username") },
                { "password", _settingsWrapper.Get<string>("SBSO_password") }
            };

            return settings;
        }

        /// <summary>
        /// Compares a snapshot made by GetConnectionSettings with the values stored now; the
        /// dictionary must hold the url, username and password keys, and a difference in any one of
        /// them gives true.
        /// </summary>
        public bool ConnectionSettingsChanged(Dictionary<string, string> settings)
        {
            bool changed =  settings["url"] != _settingsWrapper.Get<string>("SBSO_url")
                || settings["username"] != _settingsWrapper.Get<string>("SBSO_username")
                || settings["password"] != _settingsWrapper.Get<string>("SBSO_password");

            return changed;
        }

        /// <summary>
        /// The data type is not used; every call returns the single option client, set to the enum
        /// member name ClientDaltetec rather than its number.
        /// </summary>
        public Dictionary<string, string> GetOptions(int dataType)
        {
            var options = new Dictionary<string, string>() {
                { "client", Client.ClientDaltetec.ToString() }
            };
            return options;
        }

        /// <summary>
        /// Returns a ConnectionStatus value as an int: InvalidData when a setting is blank, Failed
        /// when the ping gives null because the token or the request failed, otherwise Succeeded.
        /// </summary>
        public int AttemptConnection(bool clear = false)
        {
            _log.Info("AttemptConnection");
            // Clearing drops the token and the cached records, so the ping below must request a
            // new token, and GetSchool and GetDefaultBudget fetch again.
            if (clear)
            {
                _token = null;
                DefaultSchool = null;
                DefaultBudget = null;
                ChildSchools.Clear();
            }

            if (!HasValidConnectionSettings())
            {
                return (int)ConnectionStatus.InvalidData;
            }

            var brandName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");

            // GetJson gets a token first when needed, so this one call tests both the credentials
            // and the API.
            var data = GetJson("/ping");

            if (data == null)
            {
                _messages.AddInfo(brandName + ": " + _statusMessages.StatusMessageBad);
                return (int)ConnectionStatus.Failed;
            }

            return (int)ConnectionStatus.Succeeded;
        }

        public string ReadData(int dataType, Dictionary<string, string> options = null)
        {
            _log.Info("ReadData");

            JObject data = new JObject();

            switch (dataType)
            {
                case (int)DataType.Budget:
                    data = GetJson("/budget/default/get");
                    break;
                case (int)DataType.School:
                    data = GetJson("/school/get");
                    break;
                case (int)DataType.BudgetEntry:
                    // A null or non-positive year leaves the suffix empty; a positive year Y makes
                    // the endpoint end in /Y.
                    int? yr = _settingsWrapper.Get<int?>("MELRETIX_budget_year");
                    string year = "";
                    if (yr > 0)
                    {
                        year = string.Format("/{0}", yr);
                    }
                    // The multi endpoint is used only when the parent-budget setting is on and
                    // GetSchool has filled ChildSchools.
                    if (_settingsWrapper.Get<bool>("MELRETIX_use_parent_budget") && ChildSchools.Count > 0)
                    {
                        data = GetJson("/multi/report/cost_centre/get" + year);
                    }
                    else
                    {
                        data = GetJson("/report/cost_centre/get" + year);
                    }
                    break;
                default:
                    _messages.AddWarn(string.Format("{0} readData SBSO not implemented", dataType));
                    break;
            }

            // An unknown type serializes the empty object as {}, while a failed request gives
            // null, which serializes to the text null.
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// The parsed replies are not returned; the server's errors and info lines reach the user
        /// through the messages JsonRequest adds for POST. Unknown types only add a warning.
        /// </summary>
        public void WriteData(int dataType, string json, Dictionary<string, string> options = null)
        {
            _log.Info("WriteData");
            
            JObject data;

            switch (dataType)
            {
                case (int)DataType.BudgetCodes:
                    data = PutJson("/budget-codes/put", json, options);
                    break;
                case (int)DataType.UnMappableCodes:
                    data = PutJson("/unmappable-codes/put", json, options);
                    break;
                case (int)DataType.CostCentres:
                    data = PutJson("/cost-centres/put", json, options);
                    break;
                case (int)DataType.BudgetMonitor:
                    data = PutJson("/budget-monitor/put", json, options);
                    break;
                default:
                    _messages.AddWarn(string.Format("{0} writeData SBSO not implemented", dataType));
                    break;
            }

            return;
        }

        public string GetPlannerUrl()
        {
            _log.Info("GetPlannerUrl");

            var url = _settingsWrapper.Get<string>("SBSO_url").Trim().ToLower();
            var brandName = ConfigurationManager.AppSettings.Get("BudgetingBrandName");

            if (!url.StartsWith("https://") && !url.StartsWith("http://"))
            {
                url = "https://" + url;
            }

            try
            {
                var uri = new Uri(url);
                url = "https://" + uri.Host;
            }
            catch (Exception ex)
            {
                // When parsing fails, the warnings are shown and the prefixed, unparsed text is
                // returned, so the request that follows is built from it.
                _messages.AddError(ex.Message, ex);
                _messages.AddWarn("Invalid format for Planner URL. Please enter the full URL of your " + brandName + " planner, starting with 'https://'");
            }

            return url;
        }

        /// <summary>
        /// Returns the cached DefaultSchool unless clear is set; otherwise it reads the school
        /// list, keeps the first record as the default and the rest as ChildSchools. Without a
        /// token it returns null and changes nothing, not even with clear set.
        /// </summary>
        public School GetSchool(bool clear = false)
        {
            _log.Info("GetSchool");

            if (!HasConnection()) return null;

            if (clear)
            {
                DefaultSchool = null;
            }

            if (DefaultSchool != null) return DefaultSchool;
            School school = null;
            string json = ReadData((int)DataType.School);
            // A failed request serializes to null, which makes dict null and leaves school null.
            IDictionary<string, object> dict = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
            if (dict != null && dict.ContainsKey("dataset"))
            {
                List<School> schools = JsonConvert.DeserializeObject<List<School>>(dict["dataset"].ToString());
                if (schools.Count > 0)
                {
                    school = schools[0];
                }
                // ChildSchools is replaced only when more than one school comes back, so a
                // single-school answer keeps any earlier list until AttemptConnection clears it.
                if (schools.Count > 1)
                {
                    ChildSchools = schools.GetRange(1, schools.Count - 1); //we are assuming for now that if there are multiple records, we will want data from all of them
                }
            }

            // An empty or missing dataset leaves school null, and null is returned.
            foreach (int rep in school?.Reporting ?? new int[0])
            {
                _log.Debug(string.Format("reporting:{0}", rep));
                _messages.DebugMessage(string.Format("reporting:{0}", rep));
            }

            // A null result is stored too, so the next call fetches again instead of using the
            // cache.
            DefaultSchool = school;
            return school;
        }

        /// <summary>
        /// Works like GetSchool for the default budget: the first dataset record is cached in
        /// DefaultBudget, and a null answer leaves the cache empty, so the next call tries again.
        /// </summary>
        public Budget GetDefaultBudget(bool clear = false)
        {
            if (!HasConnection()) return null;

            if (clear)
            {
                DefaultBudget = null;
            }

            if (DefaultBudget != null) return DefaultBudget;
            Budget budget = null;
            string json = ReadData((int)DataType.Budget);
            IDictionary<string, object> dict = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
            if (dict != null && dict.ContainsKey("dataset"))
            {
                List<Budget> budgets = JsonConvert.DeserializeObject<List<Budget>>(dict["dataset"].ToString());
                if (budgets.Count > 0)
                {
                    budget = budgets[0];
                }
            }
            DefaultBudget = budget;

            return budget;
        }

        public JObject GetJson(string apiEndpoint)
        {
            return JsonRequest(apiEndpoint);
        }

        public JObject PutJson(string apiEndpoint, string data, Dictionary<string, string> options = null)
        {
            return JsonRequest(apiEndpoint, "POST", data, options);
        }

        /// <summary>
        /// For a token taken at time T, any call at or after T plus 3599 seconds reports expired; a
        /// null token always does.
        /// </summary>
        public bool TokenExpired()
        {
            if (_token == null)
            {
                return true;
            }

            var diff = DateTime.Now.Subtract(_tokenBirth);
            return diff.TotalSeconds >= TokenLifetime;
        }

        /// <summary>
        /// Sends the stored username and the decrypted password through JsonRequest with the AUTH
        /// method, which skips the token check and so does not call back into this method.
        /// </summary>
        public void RequestToken()
        {
            var data = new Dictionary<string, string>(){
                {"username", _settingsWrapper.Get<string>("SBSO_username")},
                {"password", _encrypter.DecryptString(_settingsWrapper.Get<string>("SBSO_password"))}
            };

            _tokenBirth = DateTime.Now;
            var result = JsonRequest("/request-api-token", "AUTH", JsonConvert.SerializeObject(data));

            if (result != null)
            {
                // The token is the jwt value inside the reply's dataset object.
                _token = (string)result["dataset"]["jwt"];
            }
            else
            {
                _token = null;
            }
        }

        /// <summary>
        /// Sends one request and returns the parsed reply object. It returns null when no token can
        /// be had, when sending or parsing throws, or when the server keeps asking to wait. AUTH
        /// marks the token request, which is sent as POST to /request-api-token with no token
        /// header; every other method goes to /api/v1 plus the endpoint, with the X-jwt header.
        /// </summary>
        public JObject JsonRequest(string apiEndpoint, string method = "GET", string data = null, Dictionary<string, string> options = null, int retries = 0)
        {
            // Process-wide settings, set on every call before the request is created, so the
            // request uses TLS 1.2.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var results = new JObject();

            string optionString = JsonConvert.SerializeObject(options);

            var url = GetPlannerUrl();
            HttpWebRequest request;
            HttpWebResponse response = null;

            if (method == "AUTH")
            {
                url += "/request-api-token";
            }
            else
            {
                // Renewal happens here for any non-AUTH call, through RequestToken, which itself
                // calls this method with AUTH.
                if (_token == null || TokenExpired())
                {
                    RequestToken();
                }

                // A failed token request ends the call with null before anything is sent.
                if (_token == null)
                {
                    return null;
                }

                url += "/api/v1";
                url += apiEndpoint;
            }

            request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = ApiTimeout;
            if (method == "AUTH")
            {
                request.Method = "POST";
            }
            else
            {
                request.Method = method;
                request.Headers.Add("X-jwt:" + _token);
            }

            try
            {
                // POST and AUTH bodies are form-encoded as data=<url-encoded JSON>, followed by
                // &options=<url-encoded JSON> when options are given; an empty data string sends
                // no body at all.
                if (method == "POST" || method == "AUTH")
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    if (!string.IsNullOrEmpty(data))
                    {
                        // The AUTH body holds the username and password, so it is not logged.
                        if (method != "AUTH")
                        {
                            _log.Debug(data);
                            _messages.DebugMessage(data);
                        }
                        var body = "data=" + HttpUtility.UrlEncode(data);
                        if (options != null)
                        {
                            body += "&options=" + HttpUtility.UrlEncode(optionString);
                        }
                        var encoding = new UTF8Encoding();
                        var bytes = encoding.GetBytes(body);

                        request.ContentLength = bytes.Length;
                        using (var requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }

                _log.Debug("Starting request");
                _messages.DebugMessage("Starting request");
                response = (HttpWebResponse)request.GetResponse();
                _log.Debug("we have a response");

                // HttpWebRequest throws on error statuses, which the catch below turns into null;
                // for any other success code the empty object stays as the result.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream stream = response.GetResponseStream();
                    string ret;
                    using (var sr = new StreamReader(stream))
                    {
                        ret = sr.ReadToEnd();
                    }
                    // The AUTH reply holds the token and is likewise not logged.
                    if (method != "AUTH")
                    {
                        _log.Debug(ret);
                        _messages.DebugMessage(ret);
                    }
                    _log.Debug(apiEndpoint);

                    // JObject.Parse throws when the body is not a JSON object, for example a
                    // top-level array, so such replies also give null.
                    results = JObject.Parse(ret);

                    // For POST replies, the errors and info arrays become user warnings. Errors
                    // are deduplicated and headed by a summary line; info lines are shown only
                    // when there are no errors.
                    if (method == "POST")
                    {
                        var infoMsgs = new List<string>();
                        var errors = new List<string>();

                        if (results["errors"] != null) errors.AddRange(results["errors"].Select(item => item.ToString()));
                        if (results["info"] != null) infoMsgs.AddRange(results["info"].Select(item => item.ToString()));

                        if (errors.Count > 0)
                        {
                            errors = errors.Distinct().ToList<string>();
                            _messages.AddWarn("There were several problems synchronising:");
                            foreach (var msg in errors)
                            {
                                _messages.AddWarn(msg);
                            }
                        }
                        else if (infoMsgs.Count > 0)
                        {
                            foreach (var msg in infoMsgs)
                            {
                                _messages.AddWarn(msg);
                            }
                        }
                    }
                }
                
                // When dataset is an object with WAIT_SIGNAL true, the same request is repeated
                // after five seconds. Retries 0 to 11 recurse, so there are at most 12 repeats,
                // about a minute of waiting, before the call with retries 12 warns and returns
                // null.
                if (results["dataset"] is JObject)
                {
                    _log.Debug("we have dataset and is object");
                    bool wait = results["dataset"].Value<bool?>("WAIT_SIGNAL") ?? false;
                    if (wait && retries < 12)
                    {
                        _messages.AddInfo(string.Format("counting retries: {0}", retries));
                        _messages.ShowProcessMessage(retries);
                        Thread.Sleep(5000);
                        return JsonRequest(apiEndpoint, method, data, options, retries + 1);
                    }
                    else if (wait && retries >= 12)
                    {
                        _messages.AddWarn("Maximum number of attempts reached");
                        results = null;
                    }
                }
                else if (retries > 0)
                {
                    // Reached when, after at least one waiting repeat, dataset is missing or not
                    // an object: the progress messages are cleared and a new section is started
                    // for the results.
                    _messages.Clear();
                    _log.Info("Budget entries:");
                    _messages.AddSection("Budget entries:");
                }
            }
            catch (Exception ex)
            {
                // Network errors while sending or receiving, non-JSON bodies and HTTP errors all end
                // here and give null.
                _messages.AddError("Response error: " + ex.Message, ex);
                results = null;
            }

            // The response is closed after success and after a handled failure alike; a close
            // error is reported, but the results are still returned.
            if (response != null) { 
                try
                {
                    response.Close();
                }
                catch (Exception ex)
                {
                    _messages.AddError("Close error: " + ex.Message, ex);
                }
            }

            return results;
        }
        
    }

    /// <summary>
    /// School record deserialized from the dataset of the school endpoint; budget_code_filter is
    /// named to match its snake_case JSON key and defaults to empty.
    /// </summary>
    public class School
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public string budget_code_filter { get; set; } = "";
        /// <summary>
        /// Reporting type numbers that HasReporting compares with the Reporting enum; a public
        /// field, which Json.NET fills like a property.
        /// </summary>
        public int[] Reporting;

        /// <summary>
        /// Returns true at the first element equal to the given Reporting number.
        /// </summary>
        public bool HasReporting(int reportingType)
        {
            // A school without a reporting list has no reporting type.
            if (Reporting == null) return false;
            for (int n = 0; n < Reporting.GetLength(0); n++)
            {
                if (Reporting[n] == reportingType)
                {
                    return true;
                }
            }
            return false;
        }
        public bool HasCfr()
        {
            return HasReporting((int)Enums.Reporting.Cfr);
        }

        public bool HasGag()
        {
            return HasReporting((int)Enums.Reporting.Gag);
        }

        public bool HasBudgetCodeFilter()
        {
            return budget_code_filter != null && budget_code_filter.Trim().Length > 0;
        }

        public string GetNiceBudgetCodeFilter()
        {
            if (!HasBudgetCodeFilter()) return "";
            // Trims whitespace and then percent signs from both ends, so " %ABC% " becomes "ABC";
            // percent signs in the middle stay.
            return budget_code_filter.Trim().Trim(new Char[] { '%' });
        }



    }
}

/*
 * Static client for the customer's server: each request is a form POST through PostForm, which
 * appends the device token, and replies are text that start with "ok" followed by a SharpCodec
 * payload read from offset 2, while any other reply becomes an exception carrying the server text.
 * Initialize must run first to compute the token and restore a saved company; Login then checks
 * the company, sends credentials and makes the company current, and LoadDBConfiguration fills the
 * company name and User. Calls built on DomainApp need a current company from Initialize or
 * AssignCompany.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Security.Policy;
using System.Threading.Tasks;


namespace RenlaRel
{
    internal class KVCli
    {
        public static Company Company;
        public static User User;
        /// <summary>
        /// Device id from GetDeviceId; every request sends "hr_" plus this value in its userToken
        /// field, and some calls also send it as storage or localString.
        /// </summary>
        static string UserToken;

        /// <summary>
        /// Copies of the current Company's URLs; they stay null until Initialize finds a saved code
        /// or AssignCompany runs.
        /// </summary>
        static string DomainHome ;
        static string DomainApp;


        /// <summary>
        /// Must run before any request, since PostForm reads UserToken. Without a saved customer
        /// code, Company and the domains remain unset.
        /// </summary>
        public static void Initialize()
        {
            UserToken = GetDeviceId();

            string customer_code = LocalStorage.GetItem("customer_code");

            if (customer_code != null)
            {
                Company = new Company(customer_code);
                DomainApp = Company.DomainApp;
                DomainHome = Company.DomainHome;
            }
        }

        /// <summary>
        /// Makes comp current and saves its code so the next Initialize restores the same company.
        /// </summary>
        public static void AssignCompany(Company comp)
        {
            Company = comp;
            DomainApp = Company.DomainApp;
            DomainHome = Company.DomainHome;
            LocalStorage.SetItem("customer_code", comp.Code);
            LocalStorage.Commit();
        }

        /// <summary>
        /// Builds the id from the first Win32_Processor entry that reports SystemName or
        /// ProcessorId, joining the name without hyphens and then the processor id, e.g. "PC-01"
        /// and "ABC" give "PC01ABC". WMI failures are ignored and lead to the stored fallback.
        /// </summary>
        public static string GetDeviceId()
        {
            string deviceId = string.Empty;
            bool idFound = false;
            try
            {
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Processor");

                foreach (System.Management.ManagementObject queryObj in searcher.Get())
                {
                    if (queryObj["SystemName"] != null)
                    {
                        deviceId += queryObj["SystemName"].ToString().Replace("-", "");
                        idFound = true;
                    }
                    if (queryObj["ProcessorId"] != null)
                    {
                        deviceId += queryObj["ProcessorId"].ToString();
                        idFound = true;
                    }

                    // Stops after the first processor with data, so machines with several
                    // processors still get one processor's value.
                    if (idFound) break;

                }
            }
            catch (Exception ex)
            {
            }

            // Without hardware data a random id prefixed "NOID" is created once and saved, so
            // later runs reuse it.
            if (!idFound)
            {
                deviceId = LocalStorage.GetItem("device_id");
                if (deviceId == null)
                {
                    deviceId = "NOID" + GenerateRandomString(16);
                    LocalStorage.SetItem("device_id", deviceId);
                    LocalStorage.Commit();
                }
            }

            return deviceId;
        }



        /// <summary>
        /// Each of the length characters is drawn independently from uppercase letters and digits;
        /// a length of zero gives an empty string.
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            Random random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Cookies are neither stored nor sent, so identification relies on the form fields. A
        /// non-success HTTP status throws HttpRequestException; otherwise the body is returned
        /// unchanged, status prefix included.
        /// </summary>
        public static async Task<string> PostForm(string url, Dictionary<string, string> formData)
        {
            var handler = new HttpClientHandler
            {
                UseCookies = false

            };

            // Create an HttpClient object
            using (HttpClient client = new HttpClient(handler))
            {
                // Add the credentials to the form data
                formData.Add("userToken", "hr_" + UserToken);

                // Both Add calls modify the caller's dictionary and throw if userToken or isApp is
                // already in it, so each call needs a new dictionary.
                formData.Add("isApp", "1");

                // Create a FormUrlEncodedContent object with the form data
                FormUrlEncodedContent content = new FormUrlEncodedContent(formData);

                // Set the request headers to disable caching
                client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                // Send a POST request to the server using the HttpClient object
                HttpResponseMessage response = await client.PostAsync(url, content);

                // Ensure the response is successful
                response.EnsureSuccessStatusCode();

                // Read the response content as a string
                string responseContent = await response.Content.ReadAsStringAsync();

                return responseContent;
            }
        }

        /// <summary>
        /// Asks the server whether code is a known customer: "ok" yields a new Company, "failed 1",
        /// "failed 2" and "failed 3" become fixed user-facing messages, and any other reply is
        /// thrown as its text.
        /// </summary>
        public static async Task<Company> CheckCompany(string code)
        {
            string prefixUrl = ConfigurationManager.AppSettings["ServiceUrl"];
            // Code "lab" is checked against the staging server instead of ServiceUrl, matching the
            // base the Company constructor picks for it.
            if (code == "lab") prefixUrl = "https://staging.example/";

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                {"code", code },
                {"service", "hr" },
                {"iosver", "4" },
             };

            string resp = await PostForm(prefixUrl + "/check_company.php", formData);

            if (resp == null) return null;

            if (resp.StartsWith("ok"))
            {
                string companyImageUrl = resp.Substring(2);
                companyImageUrl = prefixUrl + "/" + code + "/company_logo/" + companyImageUrl;

                Company cmp = new Company(code);
                return cmp;
            }
            else if (resp.StartsWith("failed 1"))
            {
                throw new Exception("Mã khách hàng không đúng, vui lòng nhập lại");
            }
            else if (resp.StartsWith("failed 2"))
            {
                throw new Exception("Lỗi hệ thống dịch vụ!");
            }
            else if (resp.StartsWith("failed 3"))
            {
                throw new Exception("Dịch vụ chưa đăng kí hoặc đã hết hạn");
            }
            else
            {
                throw new Exception(resp);
            }
        }

        /// <summary>
        /// Encodes session and stores it on the server under the device token; returns true on
        /// "ok", otherwise the server text is thrown. Needs DomainApp to be set.
        /// </summary>
        public static async Task<bool> SaveSession(object session)
        {

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                {"localString",  "hr_" + UserToken},
                {"session", SharpCodec.Encode(session)},
             };

            string resp = await PostForm(DomainApp + "/hr_newlogin_save.php", formData);

            if (resp == null) 
            {
                return false;
            }

            if (resp.StartsWith("ok"))
            {
                return true;
            }
            else
            {
                 throw new Exception(resp);
              }
        }
       

        /// <summary>
        /// Returns false when no company is current, when the reply is not "ok", or when the
        /// payload is not a dictionary or fails to import; those import errors are logged. Errors
        /// from PostForm are outside the try and propagate. A dictionary payload returns true even
        /// without the company or dataUser keys.
        /// </summary>
        public static async Task<bool> LoadDBConfiguration()
        {
            if (Company == null) return false;

            // Current offset from UTC in minutes, daylight saving included, e.g. UTC+07:00 sends
            // "420".
            int timeZoneOffset =(int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
          
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                 {"timezone_offset",timeZoneOffset.ToString()}
                              
            };

            string resp = await PostForm(DomainApp + "/loaddb.php", formData);
            
            Dictionary<string, object> DBConfig;

          
            if (resp != null)
            {
                if (resp.StartsWith("ok"))
                {
                    int offset = 2;
                    try
                    {
                        object oj = SharpCodec.Decode(resp, ref offset);
                        if (oj is Dictionary<string, object>)
                        {
                            DBConfig = (Dictionary<string, object>)oj;

                            if (DBConfig.ContainsKey("company"))
                            {
                                Company.Import((Dictionary<string, object>)DBConfig["company"]);
                            }

                            if (DBConfig.ContainsKey("dataUser"))
                            {
                                User = new User();
                                User.Import((Dictionary<string, object>)DBConfig["dataUser"]);
                            }

                            return true;
                        }
                   }catch(Exception ex)
                    {
                        Logger.LogError(ex.Message + "\n" + ex.StackTrace);
                    }
                }

            }

            return false;
        }

        /// <summary>
        /// Checks the company first, so its messages surface unchanged, then posts the credentials
        /// to that company's DomainApp, which works before any company is current. On "ok" returns
        /// the decoded "session" entry, or null when it is absent; other replies are logged and
        /// thrown.
        /// </summary>
        public static async Task<object> Login(string code, string userName, string passwd)
        {
            Company companyInfo = await CheckCompany(code);
            if (companyInfo == null)
            {
                throw new Exception("Company not found");
            }

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "language", "VN" },
                { "username", userName },
                { "password", passwd }
             };

            string response = await PostForm(companyInfo.DomainApp + "/hr_safelogin.php", formData);

            if (response == null) 
            {
                Logger.LogError("NetworkError");
                throw new Exception("Login failed");
            }

            if (response.StartsWith("ok"))
            {
                // The company is made current and saved before the payload is decoded, and the
                // decode throws if the payload is not a dictionary.
                AssignCompany(companyInfo);

                int offset = 2;
                Dictionary<string, object> st = (Dictionary<string, object>)SharpCodec.Decode(response, ref offset);
                Logger.LogInfo("login ok:" + st);
                if (st.ContainsKey("session")) {
                    return st["session"];
                }
            }
            else
            {
                Logger.LogError(response);
                throw new Exception(response);
            }
            return null;
        }


        /// <summary>
        /// Ends the server session for this device token on the current company; "ok" returns
        /// quietly and any other reply is thrown.
        /// </summary>
        public static async Task Logout()
        {
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "storage","hr_" + UserToken},
                {"cookie","no_cookie" }

             };

            string response = await PostForm(DomainApp + "/logout_app.php", formData);

            if (response == null)
            {
                throw new Exception("Logout failed");
            }

            if (response.StartsWith("ok"))
            {
            }
            else
            {
                throw new Exception(response);
            }
        }

        /// <summary>
        /// The task name selects what the server loads; the raw reply, prefix included, is returned
        /// for the caller to parse.
        /// </summary>
        public static async Task<string> CallDatabaseLoad(string task)
        {
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "task", task },
                { "storage","hr_" + UserToken}
             };

           return await PostForm(DomainApp + "/database_load.php", formData);
        }

        /// <summary>
        /// Expects "ok" plus an encoded array; in each dictionary item a non-empty string "config"
        /// is decoded in place, a config that fails to decode becomes null, and empty or non-string
        /// configs stay as they are. The same array is returned.
        /// </summary>
        public static async Task<object> LoadWTMachineDataList()
        {
            string response = await CallDatabaseLoad("input_form_load_worktime_machines");
            if (response == null) return null;
            int offset = 2;
            if (response.StartsWith("ok"))
            {
                object[] res = (object[])SharpCodec.Decode(response, ref offset);

                foreach(var it in res)
                {
                    if (it is Dictionary<string, object>)
                    {

                        Dictionary<string, object> item = (Dictionary<string, object>)it;

                        if (item.ContainsKey("config"))
                        {
                            if (item["config"] is string)
                            {
                                try
                                {
                                    if (item["config"].ToString().Length > 0)
                                            item["config"] = SharpCodec.Decode((string)item["config"]);
                                }
                                catch (Exception ex)
                                {
                                    item["config"] = null;
                                }
                            }
                               
                        }
                    }
                }

                return res;
            }
            else
            {
                throw new Exception(response);
            }
        }

        /// <summary>
        /// config is encoded on its own and then again inside data, so the server receives it as an
        /// encoded string, the same shape LoadWTMachineDataList decodes. ver defaults to 1; on "ok"
        /// the decoded payload is returned.
        /// </summary>
        public static async Task<object> SaveDeviceConfig(int id, object config, int ver=1)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            { 
                { "config", SharpCodec.Encode(config) },
                { "id", id.ToString() },
                { "ver", ver.ToString() }
             };

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "data", SharpCodec.Encode(data)}
             };

            string response = await PostForm(DomainApp + "/worktime_machines_save.php", formData);

            if (response == null)
            {
                throw new Exception("Save failed");
            }

            if (response.StartsWith("ok"))
            {
                int offset = 2;
                return SharpCodec.Decode(response, ref offset);
            }
            else
            {
                throw new Exception(response);
            }
        }

        
        /// <summary>
        /// Posts to the same endpoint with the same envelope as SaveDeviceConfig, sending code in
        /// place of config.
        /// </summary>
        public static async Task<object> LinkMachine(int id, string code, int ver=1)
        {
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "code", code },
                { "id", id.ToString() },
                { "ver", ver.ToString() }
             };

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "data", SharpCodec.Encode(data)}
             };

            string response = await PostForm(DomainApp + "/worktime_machines_save.php", formData);

            if (response == null)
            {
                throw new Exception("Save failed");
            }

            if (response.StartsWith("ok"))
            {
                int offset = 2;
                return SharpCodec.Decode(response, ref offset);
            }
            else
            {
                throw new Exception(response);
            }
        }

        /// <summary>
        /// Sends encoded records tagged with the machine id; "ok" returns and any other reply is
        /// thrown.
        /// </summary>
        public static async Task UploadAttendanceRecords(int deviceId, object records)
        {

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "records", SharpCodec.Encode(records) },
                { "machineid", deviceId.ToString() }
             };
           
            string response = await PostForm(DomainApp + "/worktime_checkins_import_data_from_machine.php", formData);

            // The reply is logged before it is checked, so failed uploads are recorded as well.
            Logger.LogInfo("worktime_checkins_import_data_from_machine");

            Logger.LogInfo( response );

            if (response == null)
            {
                throw new Exception("Save failed");
            }

            if (response.StartsWith("ok"))
            {
                return;
            }
            else
            {
                throw new Exception(response);
            }
        }

    }
}

/*
 * Runs a localhost HTTP server on port 8128 for a browser page. It serves static files from
 * Resources/httpdoc and answers a fixed set of paths, mostly with small JavaScript module bodies
 * of the form "module.exports = ...". Start accepts each connection and hands it to a new thread
 * running HandleRequest. HandleRequest sets CORS headers, refuses cross-site requests, then
 * dispatches on the case-insensitive path: existing files first, then the named endpoints, then
 * "/" and a not-found page. Device endpoints go through WTMManager's machine list, under
 * WTMManager.Lock or a per-machine lock, and through ZKHelper's connect, read and disconnect
 * sequence. Each handler sets ContentLength64, writes its whole body and closes the output stream
 * itself, and an exception escaping a handler becomes a plain-text 500 reply.
 */
using System;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace RenlaRel
{
    /// <summary>
    /// Static-only class: all state is held in static fields and shared by every request thread.
    /// </summary>
    class WebConnectorServer
    {
        /// <summary>
        /// Built from the AppDomain base directory, not the working directory, so resources resolve
        /// next to the executable wherever the process was started from.
        /// </summary>
        public static string resourcesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
        /// <summary>
        /// Root for every static file; IsFileRequest and HandleFile both resolve request paths
        /// beneath it.
        /// </summary>
        public static string httpdocDir = Path.Combine(resourcesDir, "httpdoc");

        /// <summary>
        /// Window that HandleOpenForm brings forward; while it is null, /openForm only answers "ok"
        /// and shows nothing.
        /// </summary>
        public static LanroTorTMWConnect mainForm = null;

        /// <summary>
        /// Win32 imports from user32.dll for bringing a window to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Lowers both sides with ToLower, which uses the current culture, so "/PING" and "/Ping"
        /// both match "/ping"; only whole-path equality counts, so "/getDevice" never matches
        /// "/getDeviceInfo".
        /// </summary>
        private static bool UrlCMP(string lcPath, string target)
        {
            return lcPath.ToLower() == target.ToLower();
        }

        /// <summary>
        /// ShowWindow command value that restores a minimized window to its previous size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        /// <summary>
        /// Binds only the localhost prefix, so the listener accepts only requests addressed to
        /// localhost:8128. The loop never exits, so the returned task does not complete normally.
        /// listener.Start throws if the prefix cannot be registered, for example when the port is
        /// already taken.
        /// </summary>
        public static async Task Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8128/");
            listener.Start();
            Console.WriteLine("Listening for connections on http://localhost:8128/");

            while (true)
            {
                try
                {
                    // Awaiting here frees the caller between requests; each context is handed off
                    // before the next one is awaited.
                    var context = await listener.GetContextAsync();
                    // A dedicated thread per request keeps slow handlers, such as device
                    // connections or network scans, from delaying the next accept. The thread runs
                    // HandleRequest only until its first await that has not completed, and the
                    // rest continues on the thread pool.
                    new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                        HandleRequest(context);
                    })).Start();
                }
                catch (Exception ex)
                {
                    // MessageBox.Show is modal and blocks this loop until it is dismissed, so no
                    // new connections are accepted while the error box is open.
                    MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Request pipeline: CORS headers first, then the cross-site refusal, then path dispatch
        /// inside a try whose catch turns any handler exception into a 500 reply.
        /// </summary>
        private static async Task HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            // 允许特定域名访问
            string origin = request.Headers["Origin"];
            if (origin == "http://localhost:8128" || origin == "http://localhost:8080")
            {
                response.AddHeader("Access-Control-Allow-Origin", origin);
            }

            // 允许的方法和头部
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
            // These headers are added to every reply, including those the cross-site check below
            // refuses.
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

            // Browsers mark what a page of another site asks for, a script tag included, as
            // cross-site: such a page gets none of the replies below.
            if (request.Headers["Sec-Fetch-Site"] == "cross-site")
            {
                // The refusal has an empty body and is sent before any routing, so no handler side
                // effect runs for such requests.
                response.StatusCode = 403;
                response.Close();
                return;
            }

            try
            {
                // LocalPath is the decoded path without the query string, so "/getDevice?ident=x"
                // dispatches as "/getDevice".
                string lcPath = request.Url.LocalPath;
                // The file check comes first, so a file in httpdoc whose name matches an endpoint,
                // such as httpdoc/ping, is served instead of that endpoint. "/" also maps to
                // index.html here, so the later "/" branch is reached only when index.html does
                // not exist.
                if (IsFileRequest(lcPath))
                {
                    HandleFile(request, response);
                }
                else if (UrlCMP(lcPath, "/ping"))
                {
                    await HandlePing(request, response);
                }
                else if (UrlCMP(lcPath, "/getLocalIpAddress"))
                {
                    HandleGetLocalIpAddress(request, response);
                }
                else if (UrlCMP(lcPath, "/getNetworkInterfaceIPs"))
                {
                    HandleGetNetworkInterfaceIPs(request, response);
                }
                else if (UrlCMP(lcPath, "/discoverNetworkDevices"))
                {
                    await HandleDiscoverNetworkDevices(request, response);
                }
                else if (UrlCMP(lcPath, "/getAttLog"))
                {
                    HandleGetAttLog(request, response);
                }
                else if (UrlCMP(lcPath, "/getDeviceInfo"))
                {
                    HandleGetDeviceInfo(request, response);
                }
                else if (UrlCMP(lcPath, "/getDeviceStatus"))
                {
                    HandleGetDeviceStatus(request, response);
                }
                else if (UrlCMP(lcPath, "/getDevice"))
                {
                    HandleGetDevice(request, response);
                }
                else if (UrlCMP(lcPath, "/saveDevice"))
                {
                    HandleSaveDevice(request, response);
                }
                else if (UrlCMP(lcPath, "/saveDeviceConfig"))
                {
                    await HandleSaveDeviceConfig(request, response);
                }
                else if (UrlCMP(lcPath, "/openForm"))
                {
                    await HandleOpenForm(request, response);
                }
                else if (UrlCMP(lcPath, "/database_load"))
                {
                    await HandleDatabaseLoad(request, response);
                }
                else if (UrlCMP(lcPath, "/getSavedDeviceList"))
                {
                    HandleGetSavedDeviceList(request, response);
                }
                else if (UrlCMP(lcPath, "/checkDevice"))
                {
                    HandleCheckDevice(request, response);
                }
                else if (UrlCMP(lcPath, "/pingNetworkDevice"))
                {
                    await HandlePingNetworkDevice(request, response);
                }
                else if (UrlCMP(lcPath, "/loadWTMachineDataList"))
                {
                    await HandleLoadWTMachineDataList(request, response);
                }
                else if (UrlCMP(lcPath, "/getTaskInfoList"))
                {
                    HandleGetTaskInfoList(request, response);
                }
                else if (UrlCMP(lcPath, "/triggerUploadAttLogs"))
                {
                    await HandleTriggerUploadAttLogs(request, response);
                }
                else if (UrlCMP(lcPath, "/getStartupStatus"))
                {
                    HandleGetStartupStatus(request, response);
                }
                else if (UrlCMP(lcPath, "/setStartupStatus"))
                {
                    HandleSetStartupStatus(request, response);
                }
                else if (UrlCMP(lcPath, "/showAppInFinder") || UrlCMP(lcPath, "/viewAppInFinder"))
                {
                    HandleViewAppInFinder(request, response);
                }
                else if (UrlCMP(lcPath, "/localStorageSet"))
                {
                    HandleLocalStorageSet(request, response);
                }
                else if (UrlCMP(lcPath, "/localStorageGet"))
                {
                    HandleLocalStorageGet(request, response);
                }
                else if (UrlCMP(lcPath, "/linkMachine"))
                {
                    await HandleLinkMachine(request, response);
                }
                else if (UrlCMP(lcPath, "/"))
                {
                    // Reached only when httpdoc/index.html is absent; HandleFile then fails to
                    // read the file, and the catch below produces the reply.
                    HandleFile(request, response);
                }
                else
                {
                    // Any path not matched above, including files outside httpdoc, gets the
                    // not-found page.
                    await HandleNotFound(request, response);
                }
            }
            catch (Exception e) {
                // The reply carries the exception message and stack trace as plain text so the
                // calling page can display them.
                response.StatusCode = 500;
                response.ContentType = "text/plain";
                byte[] buffer = Encoding.UTF8.GetBytes(e.Message + "\n" + e.StackTrace);
                response.ContentLength64 = buffer.Length;
                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
        }

        /// <summary>
        /// Maps the URL path to a file under httpdoc, with an empty path meaning index.html, and
        /// accepts it only if the file exists. For example, "/css/app.css" becomes
        /// httpdoc/css/app.css, while "/../x" resolves outside httpdoc and returns false.
        /// </summary>
        static bool IsFileRequest(string lcPath)
        {
            string filePath = lcPath.TrimStart('/');
            if (filePath == "")
            {
                filePath = "index.html";
            }
            // GetFullPath collapses "." and ".." segments, so the prefix test below sees the real
            // target rather than the raw text.
            filePath = Path.GetFullPath(Path.Combine(httpdocDir, filePath));
            // Only files inside httpdoc are served.
            return filePath.StartsWith(Path.GetFullPath(httpdocDir) + Path.DirectorySeparatorChar) && File.Exists(filePath);
        }

        /// <summary>
        /// Liveness check: the reply body is the four bytes "pong" as text/plain.
        /// </summary>
        private static async Task HandlePing(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] buffer = Encoding.UTF8.GetBytes("pong");
            response.ContentLength64 = buffer.Length;
            response.ContentType = "text/plain";
            var output = response.OutputStream;
            await output.WriteAsync(buffer, 0, buffer.Length);
            output.Close();
        }
        /// <summary>
        /// Repeats IsFileRequest's mapping but without normalising or checking the path, so it
        /// depends on the dispatcher having routed here only after IsFileRequest succeeded, or for
        /// "/". The whole file is read into memory, and the content type comes from the extension.
        /// </summary>
        static void HandleFile(HttpListenerRequest request, HttpListenerResponse response)
        {
            var lcPath = request.Url.LocalPath;
            string filePath = lcPath.TrimStart('/');
            if (filePath == "") {
                filePath = "index.html";
            }
            filePath = Path.Combine(httpdocDir, filePath);
            byte[] buffer = File.ReadAllBytes(filePath);
            response.ContentType = GetContentTypeOfPath(filePath);
            response.ContentLength64 = buffer.Length;
            // Disposing the stream at the end of the using block completes the response even if
            // the explicit Close is removed.
            using (var output = response.OutputStream)
            {
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }
        }

        /// <summary>
        /// Request threads are not the UI thread, so the form is reached through Invoke, which runs
        /// RequestShow on the UI thread and blocks here until it returns; "ok" is sent only after
        /// that.
        /// </summary>
        static async Task HandleOpenForm(HttpListenerRequest request, HttpListenerResponse response)
        {   
            if (mainForm != null)
            {
                mainForm.Invoke((Action)(() => {
                    mainForm.RequestShow();
                }));
            }
            byte[] buffer = Encoding.UTF8.GetBytes("ok");
            response.ContentLength64 = buffer.Length;
            response.ContentType = "text/plain";
            var output = response.OutputStream;
            await output.WriteAsync(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// The status code is never set here, so the not-found page goes out with the default 200.
        /// HtmlEncode makes a path such as "/&lt;b&gt;" show literally instead of being parsed as
        /// markup.
        /// </summary>
        static async Task HandleNotFound(HttpListenerRequest request, HttpListenerResponse response)
        {
            string lcPath = request.Url.LocalPath;
            string responseString = "<html><body>Invalid request: " + WebUtility.HtmlEncode(lcPath) + "</body></html>";
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);

            response.ContentLength64 = buffer.Length;
            response.ContentType = "text/html";
            var output = response.OutputStream;
            await output.WriteAsync(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Packs the IPv4 list into one string joined with ";" and lets the browser split it again.
        /// For example, two addresses a and b produce module.exports = "a;b".split(";"). An empty
        /// list yields "".split(";"), which JavaScript evaluates to one empty string rather than an
        /// empty array.
        /// </summary>
        static void HandleGetLocalIpAddress(HttpListenerRequest request, HttpListenerResponse response)
        {
            string[] ips = GetLocalIPAddresses();
            string js = "module.exports = \"" + String.Join(";", ips) + "\".split(\";\")";
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Reads attendance records from the device at ?ip= for the range given by ?from= and ?to=.
        /// </summary>
        static void HandleGetAttLog(HttpListenerRequest request, HttpListenerResponse response)
        {
            string fromSt = request.QueryString["from"];
            string toSt = request.QueryString["to"];
            string ip = request.QueryString["ip"];

            // Every 'T' is replaced with a space before parsing, so "date T time" input can be
            // parsed against WTMachine.DATE_TIME_FORMAT.
            if (fromSt != null) fromSt = fromSt.Replace("T", " ");
            if (toSt != null) toSt = toSt.Replace("T", " ");

            DateTime from;
            DateTime to;
            // A missing or unparseable "from" falls back to 1 Jan 1890, so it effectively places
            // no lower bound on the range.
            if (!(fromSt != null && DateTime.TryParseExact(fromSt, WTMachine.DATE_TIME_FORMAT, CultureInfo.CurrentCulture, DateTimeStyles.None, out from))) {
                from = new DateTime(1890, 1, 1);
            }
            if (!(toSt != null && DateTime.TryParseExact(toSt, WTMachine.DATE_TIME_FORMAT, CultureInfo.CurrentCulture, DateTimeStyles.None, out to)))
            {
                // A missing or unparseable "to" falls back to 30 days after now, so omitting both
                // bounds asks for every record.
                to = DateTime.Now.AddDays(30);
            }

            AttLog[] logs = null;
            // A device is contacted only for a non-empty, parseable address. Otherwise, or when
            // Connect fails, logs stays null and the module exports whatever JSCD.ToJS renders for
            // null.
            if (!string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out _))
            {
                // Connects to the given address on port 4370; Disconnect is called only after a
                // successful Connect.
                if (ZKHelper.Connect(ip, 4370, 0)) {
                    logs = ZKHelper.GetAttLog(from, to);
                    ZKHelper.Disconnect();
                }
            }
            string js = "module.exports = " + JSCD.ToJS(logs);

            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Same connect, read and disconnect sequence as HandleGetAttLog, but it returns ZKHelper's
        /// device info, with null on a bad address or a failed connection.
        /// </summary>
        static void HandleGetDeviceInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            // url /getDeviceInfo?ip=ipaddress
            string ip = request.QueryString["ip"];

            DeviceInfo info = null;
            if (!string.IsNullOrEmpty(ip) && IPAddress.TryParse(ip, out _))
            {
                if (ZKHelper.Connect(ip, 4370, 0)) {
                    info = ZKHelper.GetDeviceInfo();
                    ZKHelper.Disconnect();
                }
            }
            string js = "module.exports = " + JSCD.ToJS(info);

            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Looks up a registered machine by ident, reads its live counters and returns them as a
        /// hand-built object literal, or null when the machine is unknown or unreachable.
        /// </summary>
        static void HandleGetDeviceStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            // url /getDeviceStatus?ident=ipaddress/serialNumber
            string ident = request.QueryString["ident"];
            WTMachine machine = WTMManager.GetMachine(ident);
            string js = "module.exports = ";
            if (machine != null)
            {
                // Locking the machine instance keeps the Connect, LoadStatus and Disconnect
                // sequence from interleaving with other code that locks the same WTMachine.
                lock (machine)
                {
                    if (machine.Connect())
                    {
                        machine.LoadStatus();
                        machine.Disconnect();
                        // The keys are written by hand; the last one is spelled
                        // "sysnedRecordCount", and the page must read that exact name. The synced
                        // count comes from WTMManager, not from the device.
                        js += "{\n" +
                        string.Format("  numOfUser: {0},\n", machine.NumOfUser) +
                        string.Format("  numOfAttRecord: {0},\n", machine.NumOfAttRecord) +
                        string.Format("  userCapacity: {0},\n", machine.UserCapacity) +
                        string.Format("  attRecordCapacity: {0},\n", machine.AttRecordCapacity) +
                        string.Format("  sysnedRecordCount: {0}\n", WTMManager.GetSyncedAttRecordCount(machine)) +
                        "}";
                    }
                    else
                    {
                        js += "null";
                    }
                }
            }
            else
            {
                js += "null";
            }
            
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static void HandleGetNetworkInterfaceIPs(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Exports whatever NetTool.GetAllNetworkInterfaceIPs returns, serialised with
            // JSCD.ToJS.
            var devices = NetTool.GetAllNetworkInterfaceIPs();
            string js = "module.exports = " + JSCD.ToJS(devices);

            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Passes ?task= to KVCli.CallDatabaseLoad unchanged and returns its string result verbatim
        /// as text/plain, not as a JavaScript module.
        /// </summary>
        static async Task HandleDatabaseLoad(HttpListenerRequest request, HttpListenerResponse response)
        {
            string task = request.QueryString["task"];
            string responseString = await KVCli.CallDatabaseLoad(task);
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);

            response.ContentType = "text/plain";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Returns only the machines WTMManager.IsSavedMachine accepts, kept in list order. If none
        /// qualify, the module exports JSCD's rendering of an empty list.
        /// </summary>
        static void HandleGetSavedDeviceList(HttpListenerRequest request, HttpListenerResponse response)
        {
            var machines = WTMManager.Machines;
            var buf = new List<object>();
            for (int i = 0; i < machines.Count; i++)
            {
                if (WTMManager.IsSavedMachine(machines[i])) {
                    buf.Add(machines[i]);
                }
            }
            string js = JSCD.ToJS(buf);
            string responseString = "module.exports = " + js;
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static async Task HandleDiscoverNetworkDevices(HttpListenerRequest request, HttpListenerResponse response)
        {
            string ip = request.QueryString["ip"];
            // ipaddress in network like '192.168.1.111'
            var devices = await NetTool.DiscoverNetworkDevices(ip, 2, 254);
            string responseString = "module.exports = " + JSCD.ToJS(devices);
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static async Task HandlePingNetworkDevice(HttpListenerRequest request, HttpListenerResponse response)
        {
            string ip = request.QueryString["ip"];
            // ipaddress in network like '192.168.1.111'
            var ok = await NetTool.Ping(ip, 8000);
            string responseString = "module.exports = " + JSCD.ToJS(ok);
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }


        /// <summary>
        /// Exports the matching machine, or JSCD's rendering of null when neither a serial number
        /// nor an IP matches.
        /// </summary>
        static void HandleGetDevice(HttpListenerRequest request, HttpListenerResponse response)
        {
            // ident is the actual serial number of the machine
            // or it's the ip address of Machine
            string ident = request.QueryString["ident"];
            WTMachine machine = WTMManager.GetMachine(ident);

            string js = "module.exports = " + JSCD.ToJS(machine);
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Runs a full attendance-log sync for one machine and replies only after it completes. An
        /// unknown ident yields a script that throws when the page loads it, instead of exporting a
        /// value.
        /// </summary>
        static async Task HandleTriggerUploadAttLogs(HttpListenerRequest request, HttpListenerResponse response)
        {
            // ident is the actual serial number of the machine
            // or it's the ip address of Machine
            string ident = request.QueryString["ident"];
            string responseString = "";
            WTMachine machine = WTMManager.GetMachine(ident);
            if (machine == null)
            {
                responseString += "throw new Error(\"Can not found machine " + ident + "\");";
            }
            else
            {
                await WTMManager.SyncAttLogsFromMachine(machine);
                responseString = "module.exports = " + "true" + ";";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Probes a device by ?ip= or ?serial_number= and registers or updates it. The whole
        /// lookup, connect and save sequence runs under WTMManager.Lock, so two concurrent checks
        /// cannot both register the same device. The reply is the machine or false.
        /// </summary>
        static void HandleCheckDevice(HttpListenerRequest request, HttpListenerResponse response)
        {
            string js = "module.exports = ";
            lock (WTMManager.Lock)
            {
                // url /checkDevice?ip=ipAddress
                string ip;
                WTMachine machine = null;
                WTMachine savedMachine = null;
                // True only when the IP is not yet known and a fresh, unregistered WTMachine is
                // probed.
                bool newIPMachine = false;

                // Serves as a comparison value for the Save decision below. It stays 0 on the ip
                // path and becomes the serial string's hash code on the serial_number path.
                int id = 0;
                // "ip" wins when both parameters are given; when neither is given, machine stays
                // null and the reply is false.
                if (request.QueryString["ip"] != null)
                {
                    ip = request.QueryString["ip"];
                    machine = WTMManager.GetMachine(ip);
                    if (machine == null)
                    {
                        // Port 4370 and zeros for the last two arguments; this object is not added
                        // to WTMManager unless the probe below succeeds.
                        machine = new WTMachine(ip, 4370, 0, 0);
                        newIPMachine = true;
                    }
                }
                else if (request.QueryString["serial_number"] != null)
                {
                    var sn = request.QueryString["serial_number"];
                    machine = WTMManager.GetMachine(sn);
                    id = sn.GetHashCode();
                }
                

                bool connected = false;
                if (machine != null) connected = machine.Connect();
                if (connected)
                {
                    // it don't call LoadStatus because the method is called frequently 
                    machine.LoadInfo();
                    machine.Disconnect();
                    if (newIPMachine)
                    {
                        // LoadInfo has filled SerialNumber, which identifies a device already
                        // saved under another IP. Its record is updated with the new address
                        // instead of a duplicate being registered.
                        savedMachine = WTMManager.GetMachine(machine.SerialNumber);
                        if (savedMachine == null)
                        {
                            WTMManager.AddMachine(machine);
                        }
                        else
                        {
                            savedMachine.IP = machine.IP;
                            WTMManager.Save(savedMachine);
                        }
                    }
                    else
                    {
                        // Save is skipped only when machine.GetHashCode() equals id, which is 0 on
                        // the ip path or the serial's hash on the serial_number path.
                        if (machine.GetHashCode() != id) WTMManager.Save(machine);
                    }
                    js += JSCD.ToJS(machine);
                }
                else js += "false";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Persists an already registered machine found by ?serial_number=; the reply is true, or
        /// false when nothing matches. The lookup and Save run under WTMManager.Lock.
        /// </summary>
        static void HandleSaveDevice(HttpListenerRequest request, HttpListenerResponse response)
        {
            var sn = request.QueryString["serial_number"];
            string responseString = "module.exports = ";
            lock (WTMManager.Lock)
            {
                var machine = WTMManager.GetMachine(sn);
                if (machine != null)
                {
                    WTMManager.Save(machine);
                    responseString += "true";
                }
                else
                {
                    responseString += "false";
                }
            }
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Sends a device configuration to KVCli for a linked machine ID. The ID is derived from
        /// ?ident=, which is either a machine identifier known to WTMManager or the linked ID
        /// itself as an integer.
        /// </summary>
        static async Task HandleSaveDeviceConfig(HttpListenerRequest request, HttpListenerResponse response)
        {
            string responseString = "module.exports = ";
            string ident = request.QueryString["ident"];
            int id = -1;
            WTMachine machine;
            lock (WTMManager.Lock)
            {
                machine = WTMManager.GetMachine(ident);
                if (machine == null)
                {
                    // When ident is not numeric, TryParse sets id to 0, which is what is then used
                    // for the lookup and passed to KVCli.
                    int.TryParse(ident, out id);
                    machine = WTMManager.GetMachineByLinked(KVCli.Company.Code, id);
                }
                else
                {
                    // For a known machine, its LinkedMachineID is used, and ident is never parsed
                    // as a number.
                    id = machine.LinkedMachineID;
                }
            }
            var verSt = request.QueryString["ver"];
            var configSt = request.QueryString["config"];
            // ?config= is decoded by SharpCodec.Decode before being passed on.
            var config = SharpCodec.Decode(configSt);
            var ver = 1;
            // A failed TryParse leaves ver at 0, so the explicit reset keeps the default at 1 when
            // ?ver= is missing or not a number.
            if (!int.TryParse(verSt, out ver)) ver = 1;

            try
            {
                var res = await KVCli.SaveDeviceConfig(id, config, ver);
                responseString += JSCD.ToJS(res);
            }
            catch (Exception e)
            {
                // The throw statement is placed before the export line, so the script raises the
                // serialised exception before anything is exported.
                responseString = "throw " + JSCD.ToJS(e) + ";\n" + responseString;
            }

            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Exports the machine data returned by WTMManager.LoadMachinesFromServer.
        /// </summary>
        static async Task HandleLoadWTMachineDataList(HttpListenerRequest request, HttpListenerResponse response)
        {
            String responseString = "module.exports = ";
            try
            {
                var data = await WTMManager.LoadMachinesFromServer();
                responseString += JSCD.ToJS(data);
            }
            catch (Exception ex)
            {
                // On failure the message and stack trace are emitted as a leading JavaScript line
                // comment and an empty array is exported, so the page still loads a valid module.
                responseString = "// " + JSCD.ToJS(ex.Message + "\n" + ex.StackTrace) + "\n" + responseString;
                responseString += "\n";
                responseString += "[]";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Passes ?id=, ?code= and ?ver= to KVCli.LinkMachine. An id that is missing or not a
        /// number becomes 0, and ver defaults to 1 on the same terms as in HandleSaveDeviceConfig.
        /// </summary>
        static async Task HandleLinkMachine(HttpListenerRequest request, HttpListenerResponse response)
        {
            var idSt = request.QueryString["id"];
            int id = 0;
            int.TryParse(idSt, out id);
            var code = request.QueryString["code"];
            var responseString = "";
            var verSt = request.QueryString["ver"];
            var ver = 1;
            if (!int.TryParse(verSt, out ver)) ver = 1;
            try
            {
                var res = await KVCli.LinkMachine(id, code, ver);
                responseString = "module.exports = " + JSCD.ToJS(res);
            }
            catch (Exception ex)
            {
                // On failure there is no export at all; loading the script throws the serialised
                // exception.
                responseString = "throw " + JSCD.ToJS(ex) + ";\n";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static void HandleGetTaskInfoList(HttpListenerRequest request, HttpListenerResponse response)
        {
            string js;
            // Serialisation happens inside TaskInfoManager.Lock, so the exported list is read
            // while other code holding the same lock cannot change it.
            lock (TaskInfoManager.Lock)
            {
                js = "module.exports = " + JSCD.ToJS(TaskInfoManager.GetTaskInfos());
            }
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static void HandleGetStartupStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            // Exports the value of Util.GetStartUp.
            string js = "module.exports = " + JSCD.ToJS(Util.GetStartUp());
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static void HandleSetStartupStatus(HttpListenerRequest request, HttpListenerResponse response)
        {
            string query = request.QueryString["value"];
            // Only the exact strings "true" and "1" enable startup; anything else, including a
            // missing parameter or "True", disables it.
            var val = query == "true" || query == "1";
            string js;
            try
            {
                Util.SetStartUp(val);
                js = "module.exports = " + JSCD.ToJS(true);
            }
            catch (Exception e)
            {
                js = "throw " + JSCD.ToJS(e) + ";\n";
            }
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Reports true once Util.ViewAppInFinder returns; if it throws, the dispatcher's 500 reply
        /// is sent instead.
        /// </summary>
        static void HandleViewAppInFinder(HttpListenerRequest request, HttpListenerResponse response)
        {
            Util.ViewAppInFinder();
            string js = "module.exports = " + JSCD.ToJS(true);
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// Key and value arrive Base64-encoded and are decoded with JSCD.Base64ToUnicodeString. A
        /// missing or empty key or value yields false, so an item cannot be set to an empty string
        /// through this path.
        /// </summary>
        static void HandleLocalStorageSet(HttpListenerRequest request, HttpListenerResponse response)
        {
            string key = request.QueryString["key"];
            string val = request.QueryString["value"];
            string js = "module.exports = ";
            if (string.IsNullOrEmpty(key))
            {
                js += "false";
            }
            else
            {
                key = JSCD.Base64ToUnicodeString(key);
                if (string.IsNullOrEmpty(val))
                {
                    js += "false";
                }
                else
                {
                    // The reply text is prepared before the store. If SetItem or Commit throws,
                    // nothing has been written yet, so the dispatcher's 500 reply goes out
                    // instead.
                    js += JSCD.ToJS(true);
                    val = JSCD.Base64ToUnicodeString(val);
                    LocalStorage.SetItem(key, val);
                    // Commit follows every single SetItem, so each successful request is persisted
                    // on its own.
                    LocalStorage.Commit();
                }
            }
            
            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        /// <summary>
        /// A missing key exports null. Otherwise the decoded key is looked up, and whatever GetItem
        /// returns is serialised.
        /// </summary>
        static void HandleLocalStorageGet(HttpListenerRequest request, HttpListenerResponse response)
        {
            string key = request.QueryString["key"];
            string js = "module.exports = ";
            if (string.IsNullOrEmpty(key))
            {
                js += "null";
            }
            else
            {
                key = JSCD.Base64ToUnicodeString(key);
                string val = LocalStorage.GetItem(key);
                js += JSCD.ToJS(val);
            }

            byte[] buffer = Encoding.UTF8.GetBytes(js);
            response.ContentType = "application/javascript";
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }

        static string GetContentTypeOfPath(string filePath)
        {
            // The extension is lowered, so "logo.PNG" maps to image/png; a path with no extension
            // yields "" and falls to the default.
            string ext = Path.GetExtension(filePath).ToLower();
            return ContentTypeOf(ext);
        }

        /// <summary>
        /// Fixed extension table. Any extension not listed, such as ".woff", is sent as
        /// application/octet-stream.
        /// </summary>
        static string ContentTypeOf(string ext)
        {
            switch (ext)
            {
                case ".html": case ".htm":
                    return "text/html";
                case ".css":
                    return "text/css";
                case ".js":
                    return "application/javascript";
                case ".png":
                    return "image/png";
                case ".jpg": case ".jpeg":
                    return "image/jpeg";
                case ".gif":
                    return "image/gif";
                case ".ico":
                    return "image/x-icon";
                case ".svg":
                    return "image/svg+xml";
                case ".json":
                    return "application/json";
                case ".txt":
                    return "text/plain";
                default:
                    return "application/octet-stream";
            }
        }



        /// <summary>
        /// Resolves this machine's own host name through DNS and keeps only IPv4 (InterNetwork)
        /// addresses, in the order DNS returns them. The result is empty when DNS returns no IPv4
        /// entry.
        /// </summary>
        static string[] GetLocalIPAddresses()
        {
            List<string> ips = new List<string>();
            System.Net.IPHostEntry host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (System.Net.IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ips.Add(ip.ToString());
                }
            }
            return ips.ToArray();
        }

        /// <summary>
        /// Contains no await, so it blocks the calling thread for up to one second and returns an
        /// already-completed task. A timeout returns false; a refused or failed connection makes
        /// EndConnect throw, which the catch also turns into false.
        /// </summary>
        private static async Task<bool> IsPortOpenAsync(string ip, int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(ip, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(1));

                    if (!success)
                    {
                        return false;
                    }

                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private static async Task<string[]> ScanDevices(string networkIP, int start, int end)
        {
            string networkPrefix = networkIP.Substring(0, networkIP.LastIndexOf('.') + 1);
            List<string> devices = new List<string>();

            for (int i = start; i <= end; i++)
            {
                string ip = networkPrefix + i.ToString();
                if (await IsPortOpenAsync(ip, 8129))
                {
                    devices.Add(ip);
                }
            }

            return devices.ToArray();
        }
    }

    
}

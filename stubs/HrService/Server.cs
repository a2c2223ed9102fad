// Stand-in for the company's HR web service (/check_company.php and /<code>/hr/*.php), which
// can't be had here. It listens on 127.0.0.1, answers the form posts the way KVCli reads them,
// with the program's own SharpCodec payloads, reads companies, users and machines from a seed
// file at start and keeps every other state in memory. Every received import is printed.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using RenlaRel;

namespace HrService
{
    class Machine
    {
        public int Id, Ver = 1;
        public string Code = "", Name, Config = "";
        public DateTime? LastRecordTime;
        public List<object[]> Imports = new List<object[]>();
    }

    class Company
    {
        public string Code, Name, Logo;
        public Dictionary<string, string[]> Users = new Dictionary<string, string[]>();
        public List<Machine> Machines = new List<Machine>();
    }

    public class Server
    {
        static readonly Dictionary<string, Company> companies = new Dictionary<string, Company>();
        // login session -> [customer code, user name]; device token -> login session
        static readonly Dictionary<string, string[]> sessions = new Dictionary<string, string[]>();
        static readonly Dictionary<string, string> devices = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8130;
            Start(port, args.Length > 1 ? args[1] : "seed.txt");
            Console.WriteLine("HR service stand-in on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string seedFile)
        {
            foreach (string line in File.ReadAllLines(seedFile))
            {
                string[] f = line.Split('|');
                if (f[0] == "company") companies[f[1]] = new Company { Code = f[1], Name = f[2], Logo = f[3] };
                else if (f[0] == "user") companies[f[1]].Users[f[2]] = new[] { f[3], f[4] };
                else if (f[0] == "machine") companies[f[1]].Machines.Add(new Machine { Id = int.Parse(f[2]), Name = f[3] });
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply;
            lock (companies)
            {
                try { reply = Answer(context.Request.Url.AbsolutePath, ParseForm(body)); }
                catch (Exception e) { reply = "failed " + e.Message; }
            }
            byte[] buffer = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }

        static NameValueCollection ParseForm(string body)
        {
            var form = new NameValueCollection();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[WebUtility.UrlDecode(pair.Substring(0, eq))] = WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return form;
        }

        static string Answer(string path, NameValueCollection form)
        {
            Company company;
            if (path == "/check_company.php")
                return companies.TryGetValue(form["code"], out company) ? "ok" + company.Logo : "failed 1";
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length != 3 || parts[1] != "hr" || !companies.TryGetValue(parts[0], out company)) return "failed 1";
            switch (parts[2])
            {
                case "hr_safelogin.php":
                    if (!company.Users.TryGetValue(form["username"], out string[] user)) return "username_incorrect";
                    if (user[0] != form["password"]) return "password_incorrect";
                    string session = Guid.NewGuid().ToString("N");
                    sessions[session] = new[] { company.Code, form["username"] };
                    return "ok" + SharpCodec.Encode(new Dictionary<string, object> { { "session", session } });
                case "hr_newlogin_save.php":
                    devices[form["localString"]] = (string)SharpCodec.Decode(form["session"]);
                    return "ok";
                case "loaddb.php":
                    if (!devices.TryGetValue(form["userToken"], out string token) || !sessions.TryGetValue(token, out string[] owner) || owner[0] != company.Code)
                        return "failed";
                    return "ok" + SharpCodec.Encode(new Dictionary<string, object>
                    {
                        { "company", new Dictionary<string, object> { { "code", company.Code }, { "name", company.Name } } },
                        { "dataUser", new Dictionary<string, object> {
                            { "username", owner[1] }, { "fullname", company.Users[owner[1]][1] },
                            { "language", "VN" }, { "avatar", "" }, { "privilege", 1 } } },
                    });
                case "logout_app.php":
                    devices.Remove(form["storage"]);
                    return "ok";
                case "database_load.php":
                    if (form["task"] != "input_form_load_worktime_machines") return "failed " + form["task"];
                    return "ok" + SharpCodec.Encode(company.Machines.Select(m => (object)Record(m)).ToArray());
                case "worktime_machines_save.php":
                    var data = (Dictionary<string, object>)SharpCodec.Decode(form["data"]);
                    Machine machine = company.Machines.Find(m => m.Id.ToString() == (string)data["id"]);
                    if (machine == null) return "failed";
                    if (data.ContainsKey("config"))
                    {
                        machine.Config = (string)data["config"];
                        machine.Ver++;
                    }
                    else
                    {
                        foreach (var other in company.Machines.Where(m => m.Code == (string)data["code"])) other.Code = "";
                        machine.Code = (string)data["code"];
                    }
                    return "ok" + SharpCodec.Encode(Record(machine));
                case "worktime_checkins_import_data_from_machine.php":
                    machine = company.Machines.Find(m => m.Id.ToString() == form["machineid"]);
                    if (machine == null) return "failed";
                    var records = (object[])SharpCodec.Decode(form["records"]);
                    machine.Imports.Add(records);
                    foreach (Dictionary<string, object> record in records)
                    {
                        var ctime = (DateTime)record["ctime"];
                        if (machine.LastRecordTime == null || ctime > machine.LastRecordTime) machine.LastRecordTime = ctime;
                    }
                    Console.WriteLine("import: company " + company.Code + ", machine " + machine.Id + ", " + records.Length + " records");
                    return "ok";
                default:
                    return "failed";
            }
        }

        static Dictionary<string, object> Record(Machine machine)
        {
            var record = new Dictionary<string, object>
            {
                { "id", machine.Id }, { "code", machine.Code }, { "name", machine.Name },
                { "ver", machine.Ver }, { "config", machine.Config },
            };
            if (machine.LastRecordTime != null) record["last_record_time"] = machine.LastRecordTime.Value;
            return record;
        }

        /// <summary>The size of each import a machine has received, for the tests.</summary>
        public static int[] ImportSizes(string companyCode, int machineId)
        {
            lock (companies) return companies[companyCode].Machines.Find(m => m.Id == machineId).Imports.Select(i => i.Length).ToArray();
        }
    }
}

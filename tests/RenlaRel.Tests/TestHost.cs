using System;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace RenlaRel.Tests
{
    /// <summary>
    /// Shared by every test, as the program shares it: a fresh working folder (db/, devices/,
    /// localStorage.dat), the HR service stand-in on 127.0.0.1:8131 (the tests' ServiceUrl) and
    /// the program's local web server on localhost:8128.
    /// </summary>
    static class TestHost
    {
        static TestHost()
        {
            string dir = Path.Combine(Path.GetTempPath(), "renlarel-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "devices"));
            Directory.SetCurrentDirectory(dir);
            HrService.Server.Start(8131, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.txt"));
            KVCli.Initialize();
            WTMManager.InitDataBase();
            WebConnectorServer.Start();
        }

        public static void Init() { }

        /// <summary>Writes the clock file devices/&lt;ip&gt;.txt; records are "user verify inout yyyy-MM-dd HH:mm:ss workcode".</summary>
        public static void WriteClock(string ip, string serial, params string[] records)
        {
            File.WriteAllLines(Path.Combine("devices", ip + ".txt"), new[]
            {
                "SerialNumber=" + serial, "FirmwareVersion=Ver 6.60", "Mac=00:17:61:10:aa:01", "Platform=ZMM220_TFT",
                "ProductCode=K40", "Vendor=Test", "ManufactureTime=2024-05-06 10:00:00", "UserCapacity=1000", "AttLogCapacity=100000",
            }.Concat(records.Select(r => "log=" + r)));
        }

        public static string Get(string pathAndQuery)
        {
            using (var client = new HttpClient())
                return client.GetStringAsync("http://localhost:8128" + pathAndQuery).Result;
        }
    }
}

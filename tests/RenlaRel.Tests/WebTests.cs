/*
 * Checks the local web server's endpoints by requesting paths through TestHost.Get and matching
 * the returned text, which is mostly a JavaScript "module.exports = ..." line. The constructor
 * calls TestHost.Init before each test. Clock data is seeded with TestHost.WriteClock on loopback
 * addresses, each test using its own address and serial so their data stays apart. A clock is
 * first found with checkDevice, then saved by serial, and can then be looked up by serial or IP.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace RenlaRel.Tests
{
    public class WebTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Init runs before each one.
        /// </summary>
        public WebTests() { TestHost.Init(); }

        static string Get(string pathAndQuery) { return TestHost.Get(pathAndQuery); }

        [Fact]
        public void The_settings_page_is_served_at_the_root()
        {
            Assert.Contains("/getSavedDeviceList", Get("/"));
            Assert.Contains("Invalid request: /nothing", Get("/nothing"));
            // The unknown path is echoed back HTML-escaped, so "<b>" shows as "&lt;b&gt;".
            Assert.Contains("Invalid request: /no&lt;b&gt;thing", Get("/no<b>thing"));
        }

        [Fact]
        public void Loopback_clocks_answer_ping_and_a_scan_and_an_unknown_host_an_error()
        {
            Assert.Equal("module.exports = true", Get("/pingNetworkDevice?ip=127.0.0.34"));
            Assert.Contains("\"127.0.0.254\"", Get("/discoverNetworkDevices?ip=127.0.0.1"));
            // A failed request comes back as an AggregateException, and the inner message carries
            // the 500 status.
            var error = Assert.Throws<AggregateException>(() => Get("/pingNetworkDevice?ip=nohost"));
            Assert.Contains("500", error.InnerException.Message);
        }

        [Fact]
        public void A_checked_clock_is_listed_once_saved_and_found_by_serial_or_ip()
        {
            TestHost.WriteClock("127.0.0.31", "SN-WEB");
            // Nothing was written for .39, so the check answers false.
            Assert.Equal("module.exports = false", Get("/checkDevice?ip=127.0.0.39"));
            Assert.Contains("serialNumber: \"SN-WEB\"", Get("/checkDevice?ip=127.0.0.31"));
            // Checking a clock alone does not put it in the saved list; saveDevice below does.
            Assert.DoesNotContain("SN-WEB", Get("/getSavedDeviceList"));

            Assert.Equal("module.exports = true", Get("/saveDevice?serial_number=SN-WEB"));
            Assert.Contains("serialNumber: \"SN-WEB\"", Get("/getSavedDeviceList"));
            Assert.Contains("ip: \"127.0.0.31\"", Get("/getDevice?ident=SN-WEB"));
            Assert.Contains("serialNumber: \"SN-WEB\"", Get("/getDevice?ident=127.0.0.31"));
            Assert.Contains("deviceName: \"K40\"", Get("/getDeviceInfo?ip=127.0.0.31"));
        }

        [Fact]
        public void Records_are_read_only_between_the_bounds()
        {
            TestHost.WriteClock("127.0.0.32", "SN-BOUNDS",
                "1 1 0 2026-01-01 08:00:00 0", "2 1 0 2026-01-02 08:00:00 0", "3 1 0 2026-01-03 08:00:00 0");
            Assert.Equal(3, Regex.Matches(Get("/getAttLog?ip=127.0.0.32"), "userId").Count);

            // The bounds cover all of 2 January, so only the second of the three records falls
            // inside them.
            string inside = Get("/getAttLog?ip=127.0.0.32&from=2026-01-02T00:00:00&to=2026-01-02T23:59:59");
            Assert.Single(Regex.Matches(inside, "userId"));
            Assert.Contains("userId:\"2\"", inside);
        }

        [Fact]
        public void Device_status_counts_users_records_and_capacities()
        {
            TestHost.WriteClock("127.0.0.33", "SN-STATUS",
                "1 1 0 2026-01-01 08:00:00 0", "1 1 0 2026-01-01 17:00:00 0", "2 1 0 2026-01-01 08:05:00 0");
            // The clock is checked first so that its serial can be resolved in the status request.
            Get("/checkDevice?ip=127.0.0.33");
            string status = Get("/getDeviceStatus?ident=SN-STATUS");
            // Users 1 and 2 give two users, and the three rows give three records.
            foreach (string count in new[] { "numOfUser: 2,", "numOfAttRecord: 3,", "userCapacity: 1000,", "attRecordCapacity: 100000," })
                Assert.Contains(count, status);
            Assert.Equal("module.exports = null", Get("/getDeviceStatus?ident=SN-UNKNOWN"));
        }

        [Fact]
        public void Local_settings_are_set_and_read_in_base64_and_an_empty_key_is_refused()
        {
            // Keys and values travel as base64 and are URL-escaped, because base64 text may hold
            // "+", "/" or "=".
            string key = Uri.EscapeDataString(JSCD.UnicodeStringToBase64("web_setting"));
            string value = Uri.EscapeDataString(JSCD.UnicodeStringToBase64("giá trị"));
            Assert.Equal("module.exports = true", Get("/localStorageSet?key=" + key + "&value=" + value));
            Assert.Equal("module.exports = \"giá trị\"", Get("/localStorageGet?key=" + key));
            Assert.Equal("module.exports = false", Get("/localStorageSet?key=&value=" + value));
        }

        [Fact]
        public void The_start_up_shortcut_is_written_read_back_and_removed()
        {
            Assert.Equal("module.exports = true", Get("/setStartupStatus?value=true"));
            Assert.Equal("module.exports = true", Get("/getStartupStatus"));
            // The shortcut file in the working directory must name this assembly's location as its
            // target.
            Assert.Contains("Target=" + typeof(KVCli).Assembly.Location, File.ReadAllText("RenlaRel.lnk"));

            Assert.Equal("module.exports = true", Get("/setStartupStatus?value=false"));
            Assert.Equal("module.exports = false", Get("/getStartupStatus"));
        }
    }
}

/*
 * Runs attendance sync end to end: clock files read through CZKEMClass, the program's web server
 * on localhost:8128, and the HR service, which keeps each import. LinkedClock builds a clock,
 * reads its info and links it to company demo. The servers and their state last for the whole run,
 * so each test uses its own address and serial and counts imports against a number taken first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace RenlaRel.Tests
{
    public class SyncTests
    {
        public SyncTests() { TestHost.Init(); }

        static WTMachine LinkedClock(string ip, string serial, DateTime start, int records)
        {
            // Record i belongs to user i % 7, at start plus 37·i minutes, so every time is
            // distinct; 260 records end 9583 minutes (about 6.7 days) after start.
            TestHost.WriteClock(ip, serial, Enumerable.Range(0, records)
                .Select(i => $"{i % 7} 1 0 {start.AddMinutes(37 * i):yyyy-MM-dd HH:mm:ss} 0").ToArray());
            var machine = new WTMachine(ip);
            machine.Connect();
            machine.LoadInfo();
            machine.Disconnect();
            machine.LinkedCompany = "demo";
            machine.LinkedMachineID = 1;
            lock (WTMManager.Lock) WTMManager.AddMachine(machine);
            return machine;
        }

        // Read under the manager's lock, as the web server does: sync tasks add to the list meanwhile.
        static TaskInfoStatus StatusOf(string serial)
        {
            lock (TaskInfoManager.Lock)
                return TaskInfoManager.GetTaskInfos().Single(t => t.Tag == serial).Status;
        }

        static bool HasCompleted(string serial)
        {
            lock (TaskInfoManager.Lock)
                return TaskInfoManager.GetTaskInfos().Any(t => t.Tag == serial && t.Status == TaskInfoStatus.Completed);
        }

        [Fact]
        public async Task Reloading_the_server_machines_links_the_clock_named_by_code_and_takes_its_schedules()
        {
            await KVCli.Login("demo", "admin", "secret");
            // The stale clock holds server machine 2 first; linking SN-LINK to machine 2 must take
            // that link from it on the next reload.
            WTMachine stale = LinkedClock("127.0.0.40", "SN-STALE", DateTime.Today, 1);
            stale.LinkedMachineID = 2;
            TestHost.WriteClock("127.0.0.41", "SN-LINK");
            TestHost.Get("/checkDevice?ip=127.0.0.41");
            Assert.Contains("\"code\": \"SN-LINK\"", TestHost.Get("/linkMachine?id=2&code=SN-LINK&ver=1"));
            var config = new Dictionary<string, object>
            {
                { "schedule", new object[] { new Dictionary<string, object> { { "type", "every_day" }, { "time", 3600000 }, { "id", "d1" } } } },
            };
            // The HR service raises a machine's version by one for each saved config, so the reply
            // shows 2 here and 3 below.
            Assert.Contains("\"ver\": 2", TestHost.Get("/saveDeviceConfig?ident=2&ver=1&config=" + Uri.EscapeDataString(SharpCodec.Encode(config))));

            // The reload takes the name, link and version from the server's machine list: machine
            // 2 now carries the code SN-LINK, so that clock gets the link and the stale clock
            // loses it.
            Assert.Contains("\"name\": \"Kho hàng\"", TestHost.Get("/loadWTMachineDataList"));
            WTMachine machine = WTMManager.GetMachine("SN-LINK");
            Assert.Equal(("demo", 2, "Kho hàng", 2), (machine.LinkedCompany, machine.LinkedMachineID, machine.Name, machine.DBVer));
            Assert.Equal(("", 0), (stale.LinkedCompany, stale.LinkedMachineID));
            Assert.Equal("every_day 3600000 d1", string.Join(",", machine.Schedules.Select(s => s.Type + " " + s.Time + " " + s.ID)));

            // A config saved for the linked clock reaches it with the next reload, and its file.
            config["schedule"] = new object[] { new Dictionary<string, object> { { "type", "every_week" }, { "time", 90000000 }, { "id", "w1" } } };
            Assert.Contains("\"ver\": 3", TestHost.Get("/saveDeviceConfig?ident=2&ver=2&config=" + Uri.EscapeDataString(SharpCodec.Encode(config))));
            TestHost.Get("/loadWTMachineDataList");
            Assert.Equal("every_week 90000000 w1", string.Join(",", machine.Schedules.Select(s => s.Type + " " + s.Time + " " + s.ID)));
            // The cfg file must show version 3 too, so the reload saved the clock to disk, not
            // only in memory.
            Assert.Contains("DBVer = 3", File.ReadAllText(Path.Combine("db", "SN-LINK.wtm.cfg")));
            Assert.StartsWith("ok", TestHost.Get("/database_load?task=input_form_load_worktime_machines"));
        }

        [Fact]
        public async Task A_sync_uploads_only_records_newer_than_the_last_in_batches_of_100_and_then_nothing()
        {
            await KVCli.Login("demo", "admin", "secret");
            var start = new DateTime(2026, 11, 1, 7, 0, 0);
            WTMachine machine = LinkedClock("127.0.0.42", "SN-SYNC", start, 260);
            // Record 9 counts as already sent, so records 10 to 259 are new: 250 of them, sent as
            // 100, 100 and 50.
            machine.LastRecordTime = start.AddMinutes(37 * 9);
            // The HR service keeps the imports of every test for the whole run, so only those
            // after this count matter.
            int before = HrService.Server.ImportSizes("demo", 1).Length;

            await WTMManager.SyncAttLogsFromMachine(machine);
            Assert.Equal(new[] { 100, 100, 50 }, HrService.Server.ImportSizes("demo", 1).Skip(before));
            Assert.Equal(TaskInfoStatus.Completed, StatusOf("SN-SYNC"));
            // The local file still gets all 260 records, including the ten that were not sent.
            Assert.Equal(260, WTMManager.GetSyncedAttRecordCount(machine));

            await WTMManager.SyncAttLogsFromMachine(machine);
            // The second sync finds nothing newer and sends no import, not even an empty one.
            Assert.Equal(before + 3, HrService.Server.ImportSizes("demo", 1).Length);
        }

        [Fact]
        public async Task A_sync_of_an_unknown_unreadable_or_refused_clock_fails()
        {
            await KVCli.Login("demo", "admin", "secret");
            Assert.StartsWith("throw", TestHost.Get("/triggerUploadAttLogs?ident=SN-NONE"));

            WTMachine machine = LinkedClock("127.0.0.44", "SN-GONE", DateTime.Today, 3);
            // Without the file, Connect_Net fails as an unreachable clock would.
            File.Delete(Path.Combine("devices", "127.0.0.44.txt"));
            await WTMManager.SyncAttLogsFromMachine(machine);
            Assert.Equal(TaskInfoStatus.Failed, StatusOf("SN-GONE"));

            // The server knows no machine 99, so its records are sent again next time.
            WTMachine refused = LinkedClock("127.0.0.45", "SN-REFUSED", DateTime.Today, 3);
            refused.LinkedMachineID = 99;
            await WTMManager.SyncAttLogsFromMachine(refused);
            Assert.Equal(default(DateTime), refused.LastRecordTime);
        }

        [Fact]
        public async Task The_timer_syncs_a_clock_whose_schedule_time_fell_in_the_last_tick()
        {
            await KVCli.Login("demo", "admin", "secret");
            WTMachine machine = LinkedClock("127.0.0.43", "SN-TIMER", DateTime.Today.AddDays(-1), 5);
            DateTime due = DateTime.Now.AddSeconds(-5);
            // The daily time is 5 seconds back, inside the 30-second window that prevTime opens
            // below.
            machine.Schedules = new[] { new WTMSchedule("every_day", (long)(due - due.Date).TotalMilliseconds) };

            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(WTMManager).GetField("prevTime", flags).SetValue(null, DateTime.Now.AddSeconds(-30));
            typeof(WTMManager).GetMethod("TimerCallback", flags).Invoke(null, new object[] { null });
            // Polls up to 100 times every 100 ms, 10 seconds in all, because the timer starts the
            // sync without awaiting it.
            for (int i = 0; i < 100 && !HasCompleted("SN-TIMER"); i++)
                await Task.Delay(100);
            Assert.Equal(TaskInfoStatus.Completed, StatusOf("SN-TIMER"));
        }
    }
}

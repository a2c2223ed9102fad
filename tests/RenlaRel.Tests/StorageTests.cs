/*
 * Checks the program's local storage: the SharpCodec and JSCD encoders, the config and record
 * files WTMManager writes for each clock, schedule times and the localStorage.dat settings file.
 * All tests share TestHost's temporary folder, so each one uses its own clock address and serial
 * to keep its files apart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RenlaRel.Tests
{
    public class StorageTests
    {
        public StorageTests() { TestHost.Init(); }

        [Fact]
        public void SharpCodec_decodes_the_sample_and_encodes_it_back_unchanged()
        {
            const string sample = "obj#2#16#bGlua2VkRGV2aWNl30#string#20#MDA1NzAzMTUwMDE2Nw==12#c2NoZWR1bGU=109#array#1#98#obj#3#8#dHlwZQ==22#string#12#ZXZlcnlfZGF58#dGltZQ==13#number#4#MA==4#aWQ=22#string#12#WXRBNTM0MQ==";
            // Decoding must give plain .NET values, with the number as int 0, and encoding them
            // again must rebuild the sample character for character, so key order and number form
            // survive.
            var decoded = (Dictionary<string, object>)SharpCodec.Decode(sample);
            Assert.Equal("0057031500167", decoded["linkedDevice"]);
            var schedule = (Dictionary<string, object>)((object[])decoded["schedule"])[0];
            Assert.Equal("every_day", schedule["type"]);
            Assert.Equal(0, schedule["time"]);
            Assert.Equal(sample, SharpCodec.Encode(decoded));

            // A date before 2001 has unpadded Base64 that may end in a digit; a final null is short.
            var values = new object[] { new DateTime(2026, 12, 1, 7, 58, 12), new DateTime(1999, 5, 6, 7, 8, 9, 999), null };
            // Arrays are compared element by element, so the 999 milliseconds and the final null
            // must come back exactly.
            Assert.Equal(values, (object[])SharpCodec.Decode(SharpCodec.Encode(values)));
        }

        [Fact]
        public void Doubles_read_back_from_both_encoders_under_a_comma_culture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // vi-VN writes 1.5 as "1,5", so an encoder that formats or parses with the current
            // culture would not give 1.5 back. 1e20 is beyond the long range, so it cannot pass
            // through an integer form.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                var numbers = new object[] { 1.5, 1e20 };
                Assert.Equal(numbers, (object[])SharpCodec.Decode(SharpCodec.Encode(numbers)));
                var read = JSCD.FromAssignExpressionScript(JSCD.ToAssignExpressionScript(new Dictionary<string, object> { { "half", 1.5 }, { "large", 1e20 } }));
                Assert.Equal(numbers, new[] { read["half"], read["large"] });
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void A_saved_clock_reads_back_with_its_settings_and_schedules()
        {
            TestHost.WriteClock("127.0.0.21", "SN-SAVE");
            var machine = new WTMachine("127.0.0.21");
            Assert.True(machine.Connect());
            machine.LoadInfo();
            machine.Disconnect();
            // The backslash and colon in the name check that the config script escapes such
            // characters and reads them back.
            machine.Name = @"Kho C:\new";
            machine.LinkedCompany = "demo";
            machine.LinkedMachineID = 7;
            machine.LastRecordTime = new DateTime(2026, 3, 4, 5, 6, 7);
            // 90000000 ms is 25 hours. 2419200000 ms is 28 days, which is above int.MaxValue
            // (2147483647), so schedule times must survive as long.
            machine.Schedules = new[] { new WTMSchedule("every_week", 90000000, "w1"), new WTMSchedule("every_month", 2419200000, "m1") };
            WTMManager.Save(machine);

            // Reads the file from disk rather than from memory, so only what Save wrote counts.
            // K40 is the ProductCode line that TestHost.WriteClock puts in the clock file.
            var read = WTMachine.Read(JSCD.FromAssignExpressionScript(File.ReadAllText(WTMManager.FileConfigOf("SN-SAVE"))));
            Assert.Equal(("127.0.0.21", "SN-SAVE", "K40", @"Kho C:\new", "demo", 7), (read.IP, read.SerialNumber, read.DeviceName, read.Name, read.LinkedCompany, read.LinkedMachineID));
            Assert.Equal(machine.LastRecordTime, read.LastRecordTime);
            Assert.Equal(new[] { "every_week 90000000 w1", "every_month 2419200000 m1" }, read.Schedules.Select(s => s.Type + " " + s.Time + " " + s.ID));
        }

        [Fact]
        public void Merging_records_into_the_stored_file_keeps_time_order_and_drops_only_exact_repeats()
        {
            TestHost.WriteClock("127.0.0.22", "SN-MERGE");
            var machine = new WTMachine("127.0.0.22");
            machine.Connect();
            machine.LoadInfo();
            DateTime day = new DateTime(2026, 2, 1, 8, 0, 0);
            WTMManager.SyncAttLogsToFile(machine, new[] { new AttLog("1", 1, 0, day, 0), new AttLog("1", 1, 0, day.AddHours(2), 0) });

            var merged = WTMManager.SyncAttLogsToFile(machine, new[]
            {
                new AttLog("2", 1, 0, day.AddHours(3), 0),
                new AttLog("1", 1, 0, day, 0),            // same time, same work code: kept once
                new AttLog("1", 1, 0, day.AddHours(2), 5), // same time, other work code: both kept
                new AttLog("3", 1, 0, day.AddHours(1), 0),
            });

            // Traced: the stored 8:00 and 10:00 records of user 1 meet 11:00 (user 2), a repeat of
            // 8:00 that is dropped, 10:00 with work code 5, and 9:00 (user 3). That gives five
            // records in time order, each written as user, hours after 8:00 and work code.
            var expected = new[] { "1 0 0", "3 1 0", "1 2 0", "1 2 5", "2 3 0" };
            Func<AttLog, string> text = l => l.UserId + " " + (l.VerifyTime - day).TotalHours + " " + l.WorkCode;
            Assert.Equal(expected, merged.Select(text));
            using (var reader = new StreamReader(WTMManager.FileAttLogOf(machine)))
                Assert.Equal(expected, AttLog.FromStreamReader(reader).Select(text));
            // A count of 5, not 6, shows the dropped repeat was not counted either.
            Assert.Equal(5, WTMManager.GetSyncedAttRecordCount(machine));

            // A damaged stored file is left as it is.
            File.WriteAllText(WTMManager.FileAttLogOf(machine), "damaged");
            // A merge that cannot parse the stored file throws and must not write over it.
            Assert.ThrowsAny<Exception>(() => WTMManager.SyncAttLogsToFile(machine, new[] { new AttLog("4", 1, 0, day, 0) }));
            Assert.Equal("damaged", File.ReadAllText(WTMManager.FileAttLogOf(machine)));
        }

        [Fact]
        public void A_daily_schedule_gives_its_nearer_occurrence()
        {
            foreach (int hours in new[] { -1, 1 })
            {
                // One hour back and one hour ahead: either way GetDateTime must give that same
                // clock time, so a time just past is not pushed to the next day.
                DateTime at = DateTime.Now.AddHours(hours);
                var schedule = new WTMSchedule("every_day", (long)(at - at.Date).TotalMilliseconds);
                // The expected value drops the milliseconds that the schedule time still holds, so
                // GetDateTime must give whole seconds.
                Assert.Equal(new DateTime(at.Year, at.Month, at.Day, at.Hour, at.Minute, at.Second), schedule.GetDateTime());
            }
        }

        [Fact]
        public void A_local_setting_survives_a_new_storage_on_the_same_file()
        {
            LocalStorage.SetItem("storage_test", "giá trị");
            // After Commit, a separate DictionaryStorage on localStorage.dat must see the value,
            // so it must have reached the file.
            LocalStorage.Commit();
            var reopened = new DictionaryStorage("localStorage.dat");
            Assert.Equal("giá trị", reopened.GetItem("storage_test"));
            Assert.Null(reopened.GetItem("missing_key"));

            // A file that another program holds open is not taken for an empty one.
            using (File.Open("localStorage.dat", FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => new DictionaryStorage("localStorage.dat"));
            // After the handle closes, the value is still there, so the failed open wrote nothing.
            Assert.Equal("giá trị", new DictionaryStorage("localStorage.dat").GetItem("storage_test"));
        }
    }
}

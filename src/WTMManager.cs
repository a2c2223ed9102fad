/*
 * Keeps the shared list of machines, saves each one's config under the db folder, merges the
 * server's machine list into it, and syncs attendance logs on a schedule. InitDataBase loads the
 * saved configs first, so that server records can be matched to known machines by serial number or
 * IP. InitTimer ticks every 30 seconds, and each tick, under Lock, may reload the server list and
 * starts a sync for each linked machine with a schedule time since the previous tick. A sync reads
 * the device logs, merges them into the local log file by VerifyTime, and uploads records newer
 * than LastRecordTime in batches of 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using zkemkeeper;

namespace RenlaRel
{
    class WTMManager
    {
        /// <summary>
        /// Shared in-memory machine list; the server merge and the timer scan both hold Lock while
        /// using it.
        /// </summary>
        public static List<WTMachine> Machines = new List<WTMachine>();
        public static object Lock = new object();
        
        /// <summary>
        /// Stays null until InitTimer's task creates it; the null check there stops a second timer,
        /// and the static reference keeps the timer from being collected.
        /// </summary>
        private static Timer timer = null;
        /// <summary>
        /// End of the last scanned window; each tick checks schedule times in (prevTime, now] and
        /// then moves prevTime to now, so one scheduled time fires on one tick only.
        /// </summary>
        private static DateTime prevTime = DateTime.Now;
        /// <summary>
        /// Set from the start of a tick until all of that tick's syncs finish; ticks arriving
        /// meanwhile return before prevTime moves, so the next window also covers them and no
        /// schedule time is skipped.
        /// </summary>
        private static bool isSyncing = false;

        /// <summary>
        /// Logs the current time and the results of Util's day, year and Monday-based week start
        /// helpers for a manual check.
        /// </summary>
        public static void TestTime()
        {
            DateTime now = DateTime.Now;
            Logger.LogInfo("Test time: " + now.ToString());
            DateTime local = now.ToLocalTime();
            Logger.LogInfo("Test time local: " + local.ToString());
            DateTime beginOfDay = Util.BeginOfDay(now);
            Logger.LogInfo("Test time begin of day: " + beginOfDay.ToString());
            DateTime beginOfYear = Util.BeginOfYear(now);
            Logger.LogInfo("Test time begin of year: " + beginOfYear.ToString());
            DateTime beginOfWeek = Util.BeginOfWeek(now, DayOfWeek.Monday);
            Logger.LogInfo("Test time begin of week: " + beginOfWeek.ToString());
            DateTime beginOfMonth = Util.BeginOfMonth(now);
        }

        /// <summary>
        /// Must run before InitTimer and LoadMachinesFromServer, since both look machines up in
        /// Machines, which only this fills from disk.
        /// </summary>
        public static void InitDataBase()
        {
            LoadMachineFromFile();
        }

        public static void LoadMachineFromFile()
        {
            // Creating the folder on first run lets the later config and log writes under db
            // succeed.
            if (!Directory.Exists("db"))
            {
                Directory.CreateDirectory("db");
            }

            string[] files = Directory.GetFiles("db", "*" + MACHINE_SUFFIX);

            WTMachine machine = null;
            foreach (string file in files)
            {
                // A config that fails to read or parse is logged and skipped, so the rest still
                // load.
                try
                {
                    string content = File.ReadAllText(file);
                    machine = WTMachine.Read(JSCD.FromAssignExpressionScript(content));
                    Machines.Add(machine);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Links server machine records to local machines and copies their name, last record time
        /// and schedules, saving each changed machine. Each record needs "id" and "ver" as int and
        /// "code" as string, or the cast throws out of the method. The raw server data is returned
        /// unchanged, array or not.
        /// </summary>
        public static async Task<object> LoadMachinesFromServer()
        {
            var data =  await KVCli.LoadWTMachineDataList();
            object temp;
            object[] tempArr;
            if (data is object[])
            {
                var machineDataArr = (object[])data;
                
                WTMachine machine = null;
                string companyCode = KVCli.Company.Code;
                // Held for the whole merge so the timer does not scan Machines while links and
                // schedules are rewritten.
                lock (Lock)
                {
                    foreach (var it in machineDataArr)
                    {
                        var machineData = (Dictionary<string, object>)it;
                        machine = GetMachineByLinked(companyCode, (int)machineData["id"]);

                        if (machine != null) {
                            // The unlink only happens when the linked machine is not the one that
                            // "code" names. The file is written only if the machine already has
                            // a saved config file, so no new file gets created here.
                            if (machine != GetMachine((string)machineData["code"])) {
                                machine.LinkedCompany = "";
                                machine.LinkedMachineID = 0;
                                machine.Schedules = null;
                                if (IsSavedMachine(machine)) {
                                    Save(machine);
                                }
                            }
                        }
                        // GetMachine matches "code" against SerialNumber or IP; a record matching
                        // no local machine is ignored.
                        machine = GetMachine((string)machineData["code"]);
                        if (machine != null)
                        {
                            // Only a change of company, id or ver triggers an update, so raising
                            // "ver" on the server is what pushes edited schedules to an already
                            // linked machine.
                            if(machine.LinkedCompany != companyCode || machine.LinkedMachineID != (int)machineData["id"] || machine.DBVer != (int)machineData["ver"])
                            {
                                machine.LinkedCompany = companyCode;
                                machine.LinkedMachineID = (int)machineData["id"];
                                List< WTMSchedule>  scheduleList = new List<WTMSchedule>();
                                // Optional fields: if a key is absent or of another type, the
                                // machine keeps its current value.
                                if (machineData.TryGetValue("name", out temp))
                                {
                                    if (temp is string)
                                    {
                                        machine.Name = (string)temp;
                                    }
                                }
                                if (machineData.TryGetValue("last_record_time", out temp))
                                {
                                    if (temp is DateTime)
                                    {
                                        machine.LastRecordTime = (DateTime)temp;
                                    }
                                }
                                // Schedules are replaced only when config.schedule is an array; an
                                // item missing "type", "time" or "id", or with a wrong type, is
                                // logged and left out while the rest load.
                                if (machineData.TryGetValue("config", out temp))
                                {
                                    if (temp is Dictionary<string, object>)
                                    {
                                        var config = (Dictionary<string, object>)temp;
                                        if (config.TryGetValue("schedule", out temp))
                                        {
                                            if (temp is object[])
                                            {
                                                tempArr = (object[])temp;
                                                foreach (var it1 in tempArr)
                                                {
                                                    if (it1 is Dictionary<string, object>)
                                                    {
                                                        try
                                                        {
                                                            var scheduleItemData = (Dictionary<string, object>)it1;
                                                            var scheduleItem = new WTMSchedule(
                                                                (string)scheduleItemData["type"],
                                                                (int)scheduleItemData["time"],
                                                                (string)scheduleItemData["id"]
                                                            );
                                                            scheduleList.Add(scheduleItem);
                                                        }
                                                        catch (Exception ex) {
                                                            Logger.LogError(ex.Message + "\n" + ex.StackTrace);
                                                        }
                                                    }
                                                }
                                                machine.Schedules = scheduleList.ToArray();
                                            }
                                        }
                                    }
                                }
                                machine.DBVer = (int)machineData["ver"];
                                Save(machine);
                            }
                        }
                    }
                }
                
            }
            return data;
        }

        /// <summary>
        /// Starts the sync timer once. Example: at 10:15:42 the first tick is due in 60 - 42 = 18
        /// seconds, near 10:16:00, then every 30 seconds after that.
        /// </summary>
        public static void InitTimer()
        {
            Task.Run(() => {
                if (timer != null) return;
                Logger.LogInfo("Init timer");
                DateTime now = DateTime.Now;

                // Tính số giây còn lại đến đầu phút tiếp theo
                int secondsUntilNextMinute = 60 - now.Second;

                // Chuyển đổi số giây sang milliseconds
                int dueTimeMilliseconds = secondsUntilNextMinute * 1000;

                // Khởi tạo timer
                timer = new Timer(TimerCallback, null, 
                    dueTimeMilliseconds, // Thời gian chờ đến đầu phút tiếp theo 
                    30000                // Kích hoạt mỗi 30 giây 
                );
            });
            
        }

        /// <summary>
        /// Runs on a thread-pool thread. It gathers the tasks for a server reload and for each due
        /// machine, and clears isSyncing only when all have finished; ContinueWith runs on faulted
        /// tasks too, so a failed sync does not block later ticks.
        /// </summary>
        private static void TimerCallback(object state)
        {
            if (isSyncing) return;
            var tasks = new List<Task>();
            Task task;
            DateTime now = DateTime.Now;
            isSyncing = true;
            lock (Lock)
            {
                if (NeedReloadWTMList(prevTime, now))
                {
                    task = LoadMachinesFromServer();
                    tasks.Add(task);
                }
                foreach (var machine in Machines)
                {
                    if (NeedTrigger(machine, prevTime, now))
                    {
                        ProcessBalloonTip.ShowTip(string.IsNullOrEmpty(machine.Name) ? machine.SerialNumber : machine.Name, "Bắt đầu đồng bộ", 0);
                        task = SyncAttLogsFromMachine(machine);
                        tasks.Add(task);
                    }
                }
            }
            prevTime = now;
            if (tasks.Count > 0 )
            {
                Task.WhenAll(tasks).ContinueWith((t) => {
                    isSyncing = false;
                });
            } else
            {
                isSyncing = false;
            }
            
        }

        /// <summary>
        /// True when the machine is linked to a company and a positive server id and some schedule
        /// time lies in (prev, now]. Example: prev 08:00:00, now 08:00:30, a schedule at 08:00:15
        /// gives true; the next window starts at 08:00:30, so it is not hit again.
        /// </summary>
        private static bool NeedTrigger(WTMachine machine, DateTime prev, DateTime now)
        {
            if (machine == null) return false;
            if (machine.Schedules == null) return false;
            if (machine.LinkedCompany == null || machine.LinkedCompany.Length == 0) return false;
            if (machine.LinkedMachineID <= 0) return false;
            foreach (var schedule in machine.Schedules)
            {
                var utcTime = schedule.GetDateTime();
                if (utcTime > prev && utcTime <= now)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a trigger from the current time with its minute rounded down to a multiple of
        /// five, with 29 passed to Util.SetMinute, and checks it against (prev, now]. Example: at
        /// 10:17, (17 / 5) * 5 = 15.
        /// </summary>
        private static bool NeedReloadWTMList(DateTime prev, DateTime now)
        {
            DateTime trigger = DateTime.Now;
            trigger = Util.SetMinute(trigger, (trigger.Minute / 5) * 5, 29);
            return trigger > prev && trigger <= now;
        }

        /// <summary>
        /// An unreachable device is skipped with no task record; otherwise the old record tagged
        /// with the serial number is replaced by a Running one, which ends Completed once logs are
        /// stored and uploaded, or Failed when connecting or reading yields no logs.
        /// </summary>
        public static async Task SyncAttLogsFromMachine(WTMachine machine)
        {
            var isOnline = await NetTool.Ping(machine.IP, 8000);
            if (!isOnline) return;
            // ?? only replaces null: a Name of "" stays "" here and is then replaced by
            // SerialNumber below.
            var name = machine.Name ?? machine.DeviceName;
            if (string.IsNullOrEmpty(name)) name = machine.SerialNumber;
            TaskInfoManager.RemoveTaskInfoByTag(machine.SerialNumber);
            var taskInfo = TaskInfoManager.Make(machine.SerialNumber, name, status: TaskInfoStatus.Running);
            AttLog[] logs = null;
            if (machine.Connect())
            {
                ProcessBalloonTip.ShowTip(string.IsNullOrEmpty(machine.Name) ? machine.SerialNumber : machine.Name, "Kết nối thành công, đang đọc dữ liệu", 5);
                logs = machine.GetAttLog();
                // The connection is closed before the file and server work, so the device is not
                // held during the upload.
                machine.Disconnect();
            }
            if (logs != null)
            {
                ProcessBalloonTip.ShowTip(null, $"Sao lưu {logs.Length} bảng ghi", 20);
                // The merge returns the full stored history, not only new records;
                // SyncAttLogsToServer picks the new ones by LastRecordTime.
                var dtLogs = SyncAttLogsToFile(machine, logs);
                await SyncAttLogsToServer(machine, dtLogs);
                ProcessBalloonTip.ShowTip(null, null, 100);
                ProcessBalloonTip.CloseTip(5);
                taskInfo.Status = TaskInfoStatus.Completed;
            }
            else
            {
                taskInfo.Status = TaskInfoStatus.Failed;
                LanroTorTMWConnect.ShowStatusAsync($"[{name}] Đồng bộ thất bại");
                ProcessBalloonTip.ShowTip(name, "Đồng bộ thất bại", -1);
            }
        }

        /// <summary>
        /// Returns the first machine whose SerialNumber or IP equals ident, or null.
        /// </summary>
        public static WTMachine GetMachine(string ident)
        {
            foreach (var it in Machines)
            {
                if (it.SerialNumber == ident || it.IP == ident)
                {
                    return it;
                }
            }
            return null;
        }

        public static WTMachine GetMachineByLinked(string company, int id)
        {
            foreach (var it in Machines)
            {
                if (it.LinkedCompany == company && it.LinkedMachineID == id)
                {
                    return it;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the entry with the same serial number in place, keeping its position, or
        /// appends; it neither saves a config nor takes Lock.
        /// </summary>
        public static void AddMachine(WTMachine machine)
        {
            int index = -1;
            for(int i=0; i<Machines.Count; i++)
            {
                if (Machines[i].SerialNumber == machine.SerialNumber)
                {
                    index = i;
                    break;
                }
            }
            if (index >= 0)
            {
                if (Machines[index] != machine)
                {
                    Machines[index] = machine;
                }
            }
            else
            {
                Machines.Add(machine);
            }
        }

        private const string MACHINE_SUFFIX = ".wtm.cfg";
        private const string ATTLOG_SUFFIX = ".log.dat";
        
        /// <summary>
        /// Writes the machine into a dictionary, converts it with JSCD and overwrites the config
        /// file; the db folder must already exist, as LoadMachineFromFile ensures.
        /// </summary>
        public static void Save(WTMachine machine)
        {
            string file = FileConfigOf(machine);
            Dictionary<string, object> dict = new Dictionary<string, object>();
            machine.Write(dict);
            var content = JSCD.ToAssignExpressionScript(dict);
            File.WriteAllText(file, content);
        }

        public static void Save(string ident)
        {
            var machine = GetMachine(ident);
            if (machine != null) {
                Save(machine);
            }
        }

        public static string FileConfigOf(WTMachine machine)
        {
            return FileConfigOf(machine.SerialNumber);
        }

        /// <summary>
        /// Example: serial "A1" gives "A1.wtm.cfg" inside db, relative to the current directory.
        /// </summary>
        public static string FileConfigOf(string serialNumber)
        {
            return Path.Combine("db", serialNumber + MACHINE_SUFFIX);
        }

        public static string FileAttLogOf(WTMachine machine)
        {
            return FileAttLogOf(machine.SerialNumber);
        }

        public static string FileAttLogOf(string serialNumber)
        {
            return Path.Combine("db", serialNumber + ATTLOG_SUFFIX);
        }

        public static bool IsSavedMachine(WTMachine machine)
        {
            string file = FileConfigOf(machine);
            return File.Exists(file);
        }

        /// <summary>
        /// Merges the device records with the stored log file into one list ordered by VerifyTime,
        /// writes it back and returns it. The stored list must already be in VerifyTime order, as
        /// files written here are; attLogs is sorted in place, changing the caller's array.
        /// </summary>
        public static List<AttLog> SyncAttLogsToFile(WTMachine machine, AttLog[] attLogs)
        {
            string file = FileAttLogOf(machine);
            List<AttLog> dbLogs = new List<AttLog>();

            bool isExist = File.Exists(file);
            if (isExist)
            {
                using (FileStream fileStream = File.OpenRead(file))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        try
                        {
                            // If the stored file is corrupt, reading it throws. The error is
                            // logged and passed on, and the stored file is left as it is.
                            dbLogs = AttLog.FromStreamReader(streamReader);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex.Message + "\n" + ex.StackTrace);
                            throw;
                        }
                    }
                }
            }

            Array.Sort(attLogs, (x, y) => x.VerifyTime.CompareTo(y.VerifyTime));
            List<AttLog> logs = new List<AttLog>();

            int atti = 0;
            int logi = 0;
            // Two-pointer merge. On equal VerifyTime the device record is kept, and the stored one
            // too, first, only if its WorkCode differs. Example: device [08:00 wc0, 09:00 wc0],
            // stored [08:00 wc1, 10:00 wc0] give 08:00 wc1, 08:00 wc0, 09:00 wc0, 10:00 wc0.
            while (atti < attLogs.Length && logi < dbLogs.Count)
            {
                if (attLogs[atti].VerifyTime < dbLogs[logi].VerifyTime)
                {
                    logs.Add(attLogs[atti]);
                    atti += 1;
                }
                else if (attLogs[atti].VerifyTime > dbLogs[logi].VerifyTime)
                {
                    logs.Add(dbLogs[logi]);
                    logi += 1;
                }
                else
                {
                    if (attLogs[atti].WorkCode != dbLogs[logi].WorkCode)
                    {
                        // Có thể do điều chỉnh thời gian, đặt lại workcode
                        logs.Add(dbLogs[logi]);
                    }
                    logs.Add(attLogs[atti]);
                    atti += 1;
                    logi += 1;
                }
            }

            // At most one of the two tail loops adds anything, since the merge loop stops when
            // either list runs out.
            for (; atti < attLogs.Length; atti++)
            {
                logs.Add(attLogs[atti]);
            }

            for (; logi < dbLogs.Count; logi++)
            {
                logs.Add(dbLogs[logi]);
            }

            // Writing to a .tmp file first leaves the old log file untouched if writing throws.
            using(var fileStream = File.Create(file + ".tmp"))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    AttLog.ToStreamWriter(streamWriter, logs);
                }
            }
            // File.Move throws if the target exists, so the old file is deleted first.
            if (isExist)
            {
                File.Delete(file);
            }
            File.Move(file + ".tmp", file);

            return logs;
        }

        /// <summary>
        /// Treats the first line of the log file as the record count; a missing file or a
        /// non-integer line gives 0.
        /// </summary>
        public static int GetSyncedAttRecordCount(WTMachine machine)
        {
            int count = 0;
            string file = FileAttLogOf(machine);
            if (File.Exists(file)) {
                using (FileStream fileStream = File.OpenRead(file))
                {
                    using (StreamReader streamReader = new StreamReader(fileStream))
                    {
                        string line = streamReader.ReadLine();
                        int.TryParse(line, out count);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Uploads records newer than LastRecordTime for a linked machine, then moves
        /// LastRecordTime to the newest VerifyTime seen. Empty input or an unlinked machine returns
        /// before any tip is shown. Upload errors are logged, not rethrown, so the caller still
        /// marks the sync Completed.
        /// </summary>
        public static async Task SyncAttLogsToServer(WTMachine machine, List<AttLog> logs)
        {
            if (logs == null || logs.Count == 0) return;
            if (machine.LinkedCompany == null || machine.LinkedCompany.Length == 0 || machine.LinkedMachineID == 0) return;
            List<AttLog> filteredList = new List<AttLog>();
            // Strictly greater: a record exactly at LastRecordTime counts as already sent.
            DateTime minDate = machine.LastRecordTime;
            DateTime maxDate = minDate;
            foreach (var it in logs)
            {
                if (it.VerifyTime > minDate)
                {
                    filteredList.Add(it);
                }
                if(it.VerifyTime > maxDate) maxDate = it.VerifyTime;
            }

            List<Dictionary<string, object>> uploadList = new List<Dictionary<string, object>>();
            foreach (var it in filteredList)
            {
                uploadList.Add(it.ToGenericJSONObject());
            }
            
            ProcessBalloonTip.ShowTip(null, $"Có {uploadList.Count} bảng ghi mới", 50);
            Logger.LogInfo($"filteredList.Count = {filteredList.Count}");
            if (filteredList.Count > 0)
            {
                try
                {
                    // Example: 250 records go as ranges 0–99, 100–199 and 200–249, shown as
                    // 100/250, 200/250 and 250/250.
                    for (int i=0; i<uploadList.Count; i+= 100)
                    {
                        await KVCli.UploadAttendanceRecords(machine.LinkedMachineID, uploadList.GetRange(i, Math.Min(100, uploadList.Count - i)).ToArray());
                        ProcessBalloonTip.ShowTip(null, $"Tải lên máy chủ ({i + Math.Min(100, uploadList.Count-i)}/{uploadList.Count})", -1);
                    }
                    // LastRecordTime is moved forward and saved only once every batch is uploaded.
                    // If an upload fails, those records are sent again on the next sync.
                    if (maxDate > minDate)
                    {
                        machine.LastRecordTime = maxDate;
                        WTMManager.Save(machine);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                }
            } else
            {
                ProcessBalloonTip.ShowTip(null, "Không có dữ liệu mới!", -1);
            }
        }
    }

    
}

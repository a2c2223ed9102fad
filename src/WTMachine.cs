/*
 * Wraps a networked attendance terminal that is driven through the zkemkeeper COM object, and
 * saves its settings as flat key/value dictionaries. WTMachine opens the link with Connect.
 * LoadInfo, LoadStatus and the GetAttLog overloads each disable the terminal, make SDK calls keyed
 * by MachineNumber and enable it again, and all of them return early when IsConnected is false.
 * AttLog holds one punch record and converts it to a JavaScript literal, a small dictionary or a
 * space-separated text line, and streams use a counted line format. WTMSchedule stores a repeating
 * time offset and finds its nearest occurrence, and WTMachine.Read and Write keep the schedule
 * array under indexed keys in the same dictionary.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace RenlaRel
{
    internal class WTMachine
    {
        /// <summary>
        /// One counter shared by all instances that supplies MachineNumber values when none is
        /// given; the constructor keeps it above every nonzero number passed in explicitly.
        /// </summary>
        private static int autoIncMachineNumber = 1;

        public DeviceInfo DeviceInfo { get; private set; }
        public string FirmwareVersion { get; private set; }
        public string Mac { get; private set; }
        public string SerialNumber { get; private set; }
        public string Platform { get; private set; }
        public string DeviceName { get; private set; }
        public string Manufacturer { get; private set; }
        public string ManufacturingTime { get; private set; }
        public int NumOfUser { get; private set; }
        public int NumOfAttRecord { get; private set; }
        public int UserCapacity { get; private set; }
        public int AttRecordCapacity { get; private set; }
        public bool IsConnected { get; private set; }

        public string LinkedCompany { get; set; }
        public int LinkedMachineID { get; set; }
        public string Name { get; set; }
        public DateTime LastRecordTime { get; set; }
        public WTMSchedule[] Schedules { get; set; }

        public const int DB_CLASS_HEADER = 0x00000101;
        public const string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public string IP;
        public int Port;

        public int CommKey = 0;
        /// <summary>
        /// Passed as the device number to every SDK call in this class; Merge and Read can
        /// overwrite the value a constructor assigned.
        /// </summary>
        public int MachineNumber;

        /// <summary>
        /// Created on the first Connect and reused afterwards; the other device methods touch it
        /// only after checking IsConnected, so it can stay null until then.
        /// </summary>
        private zkemkeeper.CZKEMClass zkec = null;

        public int DBVer;

        public WTMachine(string ip, int port = 4370, int commKey = 0, int machineNumber = 0)
        {
            this.IP = ip;
            this.Port = port;
            this.CommKey = commKey;
            // A nonzero number is kept and pushes the shared counter past it: with the counter at
            // 2, passing 5 sets it to max(2,5)+1 = 6, and passing 3 afterwards sets it to
            // max(6,3)+1 = 7. Zero means take the next counter value.
            if (machineNumber != 0)
            {
                this.MachineNumber = machineNumber;
                WTMachine.autoIncMachineNumber = Math.Max(autoIncMachineNumber, machineNumber) + 1;
            }
            else
            {
                this.MachineNumber = WTMachine.autoIncMachineNumber++;
            }
        }

        public WTMachine()
        {
            this.IP = "0.0.0.0";
            this.Port = 4370;
            this.CommKey = 0;
            this.MachineNumber = WTMachine.autoIncMachineNumber++;
        }

        /// <summary>
        /// Creates the SDK object if needed, drops any existing connection, sets the communication
        /// key on the object, then opens the network connection; the result of Connect_Net becomes
        /// both IsConnected and the return value.
        /// </summary>
        public bool Connect()
        {
            if (zkec == null) this.zkec = new zkemkeeper.CZKEMClass();
            if (IsConnected) Disconnect();
            zkec.SetCommPassword(CommKey);
            IsConnected = zkec.Connect_Net(IP, Port);
            return IsConnected;
        }

        public void Merge(WTMachine machine)
        {
            if (machine == null) return;
            if (this.IP == null || this.IP == "0.0.0.0") this.IP = machine.IP;
            this.MachineNumber = machine.MachineNumber;
            if (String.IsNullOrEmpty(this.SerialNumber)) this.SerialNumber = machine.SerialNumber;
            if (String.IsNullOrEmpty(this.FirmwareVersion)) this.FirmwareVersion = machine.FirmwareVersion;
            if (String.IsNullOrEmpty(this.Mac)) this.Mac = machine.Mac;
            if (String.IsNullOrEmpty(this.Platform)) this.Platform = machine.Platform;
            if (String.IsNullOrEmpty(this.DeviceName)) this.DeviceName = machine.DeviceName;
            if (this.Schedules == null) this.Schedules = machine.Schedules;
        }

        /// <summary>
        /// Calls the SDK only while IsConnected is true, so it can be called repeatedly or before
        /// Connect.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected)
            {
                zkec.Disconnect();
                IsConnected = false;
            }
        }

        /// <summary>
        /// Reads every stored record. It returns null when not connected but an empty array when
        /// the read call reports failure, so callers can tell the two cases apart.
        /// </summary>
        public AttLog[] GetAttLog()
        {
            if (!IsConnected) return null;
            // The terminal stays disabled for the whole read and is enabled again before
            // returning.
            zkec.EnableDevice(this.MachineNumber, false);

            String EnrollNumber = "";
            Int32 VerifyMethod = 0;
            Int32 InOutMode = 0;
            Int32 Year = 0, Month = 0, Day = 0, Hour = 0, Minute = 0, Second = 0;
            Int32 WorkCode = 0;
            DateTime time;
            List<AttLog> result = new List<AttLog>();

            //*** Read all attlogs. Through this method, the indRecord will be invalid. ***
            if (zkec.ReadGeneralLogData(this.MachineNumber))
            {
                // Each call yields one record through the out parameters and returns false after
                // the last one. The six date parts are built into a DateTime, which throws if the
                // device reports an impossible combination.
                while (zkec.SSR_GetGeneralLogData(this.MachineNumber, out EnrollNumber, out VerifyMethod, out InOutMode, out Year, out Month, out Day, out Hour, out Minute, out Second, ref WorkCode))
                {
                    time = new DateTime(Year, Month, Day, Hour, Minute, Second);
                    result.Add(new AttLog(EnrollNumber, VerifyMethod, InOutMode, time, WorkCode));
                }
            }

            zkec.EnableDevice(this.MachineNumber, true);
            return result.ToArray();
        }

        /// <summary>
        /// Works like the parameterless overload but asks the device only for records between from
        /// and to, both sent as text in DATE_TIME_FORMAT.
        /// </summary>
        public AttLog[] GetAttLog(DateTime from, DateTime to)
        {
            if (!IsConnected) return null;
            zkec.EnableDevice(this.MachineNumber, false);

            String EnrollNumber = "";
            Int32 VerifyMethod = 0;
            Int32 InOutMode = 0;
            Int32 Year = 0, Month = 0, Day = 0, Hour = 0, Minute = 0, Second = 0;
            Int32 WorkCode = 0;
            DateTime time;
            List<AttLog> result = new List<AttLog>();

            if (zkec.ReadTimeGLogData(this.MachineNumber, from.ToString(DATE_TIME_FORMAT), to.ToString(DATE_TIME_FORMAT)))
            {
                while (zkec.SSR_GetGeneralLogData(this.MachineNumber, out EnrollNumber, out VerifyMethod, out InOutMode, out Year, out Month, out Day, out Hour, out Minute, out Second, ref WorkCode))
                {
                    time = new DateTime(Year, Month, Day, Hour, Minute, Second);
                    result.Add(new AttLog(EnrollNumber, VerifyMethod, InOutMode, time, WorkCode));
                }
            }
            else
            {
                // After a false result the code asks GetLastError. Code 0 is taken as an empty
                // period and shows nothing, any other code opens a modal message box, and an empty
                // array is returned in both cases.
                int err = 0;
                zkec.GetLastError(ref err);
                // hoac la empty result, hoac la loi connect
                if (err != 0)
                {
                    MessageBox.Show("*ReadArray attlog by period failed,ErrorCode: " + err.ToString());
                }
            }

            zkec.EnableDevice(this.MachineNumber, true);
            return result.ToArray();
        }

        /// <summary>
        /// Copies four counters from GetDeviceStatus into NumOfUser, NumOfAttRecord, UserCapacity
        /// and AttRecordCapacity, reusing one ref variable; the SDK return values are not checked.
        /// </summary>
        public void LoadStatus()
        {
            if (!IsConnected) return;
            zkec.EnableDevice(this.MachineNumber, false);
            int a = 0;
            zkec.GetDeviceStatus(this.MachineNumber, 2, ref a);
            this.NumOfUser = a;
            zkec.GetDeviceStatus(this.MachineNumber, 6, ref a);
            this.NumOfAttRecord = a;
            zkec.GetDeviceStatus(this.MachineNumber, 8, ref a);
            this.UserCapacity = a;
            zkec.GetDeviceStatus(this.MachineNumber, 9, ref a);
            this.AttRecordCapacity = a;

            zkec.EnableDevice(this.MachineNumber, true);
        }

        /// <summary>
        /// Queries seven identity strings, stores each in its property and also bundles them into a
        /// new DeviceInfo. Merge and Read fill these properties without building a DeviceInfo, so
        /// DeviceInfo is set only here.
        /// </summary>
        public void LoadInfo()
        {
            if (!IsConnected) return;
            zkec.EnableDevice(this.MachineNumber, false);
            string firmwareVersion = "";
            string mac = "";
            string serialNumber = "";
            string platform = "";
            string deviceName = "";
            string manufacturer = "";
            string manufactureTime = "";

            zkec.GetFirmwareVersion(this.MachineNumber, ref firmwareVersion);
            zkec.GetDeviceMAC(this.MachineNumber, ref mac);
            zkec.GetSerialNumber(this.MachineNumber, out serialNumber);
            zkec.GetPlatform(this.MachineNumber, ref platform);
            zkec.GetProductCode(this.MachineNumber, out deviceName);
            // GetVendor is the only query in this method called without MachineNumber.
            zkec.GetVendor(ref manufacturer);
            zkec.GetDeviceStrInfo(this.MachineNumber, 1, out manufactureTime);


            this.FirmwareVersion = firmwareVersion;
            this.Mac = mac;
            this.SerialNumber = serialNumber;
            this.Platform = platform;
            this.DeviceName = deviceName;
            this.Manufacturer = manufacturer;
            this.ManufacturingTime = manufactureTime;
            zkec.EnableDevice(this.MachineNumber, true);
            this.DeviceInfo = new DeviceInfo(firmwareVersion, mac, serialNumber, platform, deviceName, manufacturer, manufactureTime);
        }

        /// <summary>
        /// Combines every stored field, including IsConnected, the link fields, Schedules and
        /// DBVer, so the value changes whenever any of them changes. Null strings hash as empty
        /// text, a null Schedules array hashes as 0, and LastRecordTime enters as milliseconds from
        /// JSCD.DateTimeToMillis.
        /// </summary>
        public override int GetHashCode()
        {
            long lastTime = 0;
            if (LastRecordTime != null)
            {
                lastTime = JSCD.DateTimeToMillis(LastRecordTime);
            }
            return JSCD.CombineHashCode(
                this.IP ?? "",
                this.Port,
                this.CommKey,
                this.MachineNumber,

                this.FirmwareVersion ?? "",
                this.Mac ?? "",
                this.SerialNumber ?? "",
                this.Platform ?? "",
                this.DeviceName ?? "",
                this.Manufacturer ?? "",
                this.ManufacturingTime ?? "",
                this.IsConnected,
                this.LinkedCompany ?? "",
                this.LinkedMachineID,
                this.Name ?? "",
                lastTime,
                this.Schedules == null ? 0 : JSCD.CombineHashCode(Schedules),
                this.DBVer
                );
        }

        // write and read
        public static WTMachine Read(Dictionary<string, object> data)
        {
            // LastRecordTime is parsed from the stored value's text, so a boxed long, a boxed int
            // or a numeric string all work. A missing key or text that won't parse leaves 0, which
            // then goes to JSCD.MillisToDateTime. DBVer is optional and defaults to 0.
            long lastTime = 0;
            int dbVer = 0;
            if (data.ContainsKey("LastRecordTime"))
            {
                long.TryParse((data["LastRecordTime"]).ToString(), out lastTime);
            }
            if (data.ContainsKey("DBVer"))
            {
                dbVer = (int)data["DBVer"];
            }
            // The default constructor takes a number from the shared counter, and the stored
            // MachineNumber then replaces it; the counter is not raised to the stored number.
            WTMachine result = new WTMachine();
            result.IP = data["IP"] as string;
            // These keys are required. A missing key throws KeyNotFoundException, and the (int)
            // unboxing throws InvalidCastException unless the stored object is a boxed int. The as
            // string lookups give null for a non-string value instead of throwing.
            result.Port = (int)(data["Port"]);
            result.CommKey = (int)data["CommKey"];
            result.MachineNumber = (int)data["MachineNumber"];
            result.SerialNumber = data["SerialNumber"] as string;
            result.FirmwareVersion = data["FirmwareVersion"] as string;
            result.Mac = data["Mac"] as string;
            result.Platform = data["Platform"] as string;
            result.DeviceName = data["DeviceName"] as string;
            result.Manufacturer = data["Manufacturer"] as string;
            result.ManufacturingTime = data["ManufacturingTime"] as string;

            // This key text must stay identical to the one Write uses for LinkedCompany, or saved
            // links will no longer load.
            result.LinkedCompany = data["LinkedCompay"] as string;
            result.LinkedMachineID = (int)data["LinkedMachineID"];
            result.Name = data["Name"] as string;
            // ReadArray never returns null, so after Read Schedules is always an array, possibly
            // empty.
            result.Schedules = WTMSchedule.ReadArray(data);
            result.LastRecordTime = JSCD.MillisToDateTime(lastTime);
            result.DBVer = dbVer;

            return result;
        }

        /// <summary>
        /// Uses Dictionary.Add throughout, so the dictionary must not already hold any of these
        /// keys. If one exists, an ArgumentException is thrown partway through and the keys added
        /// before it remain. Status counts, IsConnected and DeviceInfo are not written.
        /// </summary>
        public void Write(Dictionary<string, object> data)
        {
            data.Add("IP", IP);
            data.Add("Port", Port);
            data.Add("CommKey", CommKey);
            data.Add("MachineNumber", MachineNumber);
            data.Add("SerialNumber", SerialNumber);
            data.Add("FirmwareVersion", FirmwareVersion);
            data.Add("Mac", Mac);
            data.Add("Platform", Platform);
            data.Add("DeviceName", DeviceName);
            data.Add("Manufacturer", Manufacturer);
            data.Add("ManufacturingTime", ManufacturingTime);

            data.Add("LinkedCompay", LinkedCompany);
            data.Add("LinkedMachineID", LinkedMachineID);
            data.Add("Name", Name);

            data.Add("DBVer", DBVer);

            if(LastRecordTime != null)
            {
                data.Add("LastRecordTime", JSCD.DateTimeToMillis(LastRecordTime));
            }

            // A null Schedules is written as a length of 0, which Read turns back into an empty
            // array.
            WTMSchedule.WriteArray(Schedules, data);
        }

    }


    /// <summary>
    /// One attendance record as the SDK returns it; the device's in/out mode is stored here as
    /// VerifyState.
    /// </summary>
    public class AttLog
    {
        public string UserId { get; private set; }
        public Int32 VerifyMode { get; private set; }
        public Int32 VerifyState { get; private set; }
        public DateTime VerifyTime { get; private set; }
        public Int32 WorkCode { get; set; }

        public AttLog(string userId, Int32 verifyMode, Int32 verifyState, DateTime verifyTime, Int32 workCode)
        {
            this.UserId = userId;
            this.VerifyMode = verifyMode;
            this.VerifyState = verifyState;
            this.VerifyTime = verifyTime;
            this.WorkCode = workCode;
        }

        public string ToJS()
        {
            // Builds a JavaScript object literal, not JSON: doubled braces escape the outer
            // braces, keys are unquoted, and the month is lowered by one because JavaScript Date
            // months count from 0. A March record therefore becomes new Date(year, 2, ...).
            return String.Format("{{userId:\"{0}\", verifyMode :{1}, verifyState :{2},recordTime: new Date({3},{4},{5},{6}, {7}, {8}),WorkCode:{9}}}", UserId, VerifyMode, VerifyState,VerifyTime.Year, VerifyTime.Month - 1, VerifyTime.Day, VerifyTime.Hour, VerifyTime.Minute, VerifyTime.Second, WorkCode);
        }

        /// <summary>
        /// Exposes only the user id as code and the raw DateTime as ctime; the verify fields and
        /// WorkCode are left out.
        /// </summary>
        public Dictionary<string, object> ToGenericJSONObject()
        {
            var data = new Dictionary<string, object>();
            data["code"] = UserId;
            data["ctime"] = VerifyTime;
            return data;
        }

        public string ToSTDString()
        {
            // Writes five space-separated fields in the order FromSTDString reads them back by
            // position, with the time as milliseconds from JSCD.DateTimeToMillis.
            return String.Format("{0} {1} {2} {3} {4}", UserId, VerifyMode, VerifyState, JSCD.DateTimeToMillis(VerifyTime), WorkCode);
        }

        public static AttLog FromSTDString(string st)
        {
            string[] strs = Util.SplitBySpace(st);
            // Any failure inside the try, such as fewer than five parts or a non-numeric field,
            // returns null instead of throwing; the split itself runs before the try.
            try
            {
                return new AttLog(strs[0], Int32.Parse(strs[1]), Int32.Parse(strs[2]), JSCD.MillisToDateTime(long.Parse(strs[3])), Int32.Parse(strs[4]));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Expects a first line holding the record count, followed by that many record lines, as
        /// ToStreamWriter writes them. A non-numeric header throws from Int32.Parse, and unreadable
        /// record lines are dropped, so the list can be shorter than the count.
        /// </summary>
        public static List<AttLog> FromStreamReader(StreamReader sr)
        {
            List<AttLog> result = new List<AttLog>();
            string s = sr.ReadLine();

            long count = Int32.Parse(s);
            for (int x = 0; x < count; x++)
            {
                s = sr.ReadLine();
                AttLog attLog = AttLog.FromSTDString(s);
                if (attLog != null) result.Add(attLog);
            }
            return result;
        }

        public static void ToStreamWriter(StreamWriter sw, List<AttLog> logs)
        {
            // The count goes first so FromStreamReader knows how many lines to read back.
            sw.WriteLine(logs.Count);
            foreach (AttLog attLog in logs)
            {
                sw.WriteLine(attLog.ToSTDString());
            }
        }

    }


    /// <summary>
    /// Fixed snapshot of the identity strings, built by WTMachine.LoadInfo.
    /// </summary>
    public class DeviceInfo
    {
        public string FirmwareVersion { get; private set; }
        public string Mac { get; private set; }
        public string SerialNumber { get; private set; }
        public string Platform { get; private set; }
        public string DeviceName { get; private set; }
        public string Manufacturer { get; private set; }
        public string ManufacturingTime { get; private set; }

        public DeviceInfo(string firmwareVersion, string mac, string serialNumber, string platform, string deviceName, string manufacturer, string manufacturingTime)
        {
            this.FirmwareVersion = firmwareVersion;
            this.Mac = mac;
            this.SerialNumber = serialNumber;
            this.Platform = platform;
            this.DeviceName = deviceName;
            this.Manufacturer = manufacturer;
            this.ManufacturingTime = manufacturingTime;
        }

        /// <summary>
        /// Each level of indent adds two spaces before every property line and before the closing
        /// brace, while the opening brace gets none so it can follow a key on the caller's line.
        /// With indent 1, properties start at four spaces and the brace closes at two. Every value
        /// goes through JSCD.ToJS with indent 0.
        /// </summary>
        public string ToJS(int indent = 0)
        {
            string indentString = String.Concat(Enumerable.Repeat("  ", indent));
            string js = "{\n";
            js += indentString + "  serialNumber: " + JSCD.ToJS(SerialNumber, 0) + ",\n";
            js += indentString + "  firmwareVersion: " + JSCD.ToJS(FirmwareVersion, 0) + ",\n";
            js += indentString + "  mac: " + JSCD.ToJS(Mac, 0) + ",\n";
            js += indentString + "  platform: " + JSCD.ToJS(Platform, 0) + ",\n";
            js += indentString + "  deviceName: " + JSCD.ToJS(DeviceName, 0) + ",\n";
            js += indentString + "  manufacturer: " + JSCD.ToJS(Manufacturer, 0) + ",\n";
            js += indentString + "  manufacturingTime: " + JSCD.ToJS(ManufacturingTime, 0) + ",\n";
            js += indentString + "}";
            return js;
        }
    }


    /// <summary>
    /// A repeating point in time: Type selects the period, and Time is an offset in milliseconds
    /// from the start of that period.
    /// </summary>
    public class WTMSchedule
    {
        public const int DB_CLASS_HEADER = 0x00000103;
        public const int TYPE_NULL = 0;
        public string Type { get; set; }
        public long Time { get; set; }
        public string ID { get; set; }

        public WTMSchedule(string type = null, long time = 0, string id = null)
        {
            this.Type = type;
            this.Time = time;
            this.ID = id;
        }

        // input/output
        public void Write(Dictionary<string, object> data, string prefix = "")
        {
            // The prefix lets several schedules share one dictionary; Read must be given the same
            // prefix.
            data.Add(prefix + "Type", Type);
            data.Add(prefix + "Time", Time);
            data.Add(prefix + "ID", ID);
        }

        /// <summary>
        /// Returns the occurrence nearest to now, past or future. For a daily schedule with Time
        /// 30,600,000 ms (8:30): at 10:00, previous is today 8:30 and next is tomorrow 8:30, so
        /// today's is returned. At 7:00, today's 8:30 lies ahead and becomes next, yesterday's
        /// becomes previous, and today's 8:30 is again returned. Equal distances return next.
        /// </summary>
        public DateTime GetDateTime()
        {
            DateTime d = DateTime.Now;
            DateTime previous;
            DateTime next;
            switch (Type)
            {
                case "every_week":
                    // Weeks start on Monday. Time / 1000 is integer division, so any part of a
                    // second is dropped.
                    previous = Util.BeginOfWeek(d, DayOfWeek.Monday).AddSeconds(Time / 1000);
                    if (previous > d)
                    {
                        next = previous;
                        previous = previous.AddDays(-7);
                    }
                    else
                    {
                        next = previous.AddDays(7);
                    }
                        break;
                case "every_month":
                    // AddMonths keeps the day of the month but clamps it to the last valid day, so
                    // an occurrence on the 31st moves to the last day of a shorter neighbouring
                    // month.
                    previous = Util.BeginOfMonth(d).AddSeconds(Time / 1000);
                    if (previous > d)
                    {
                        next = previous;
                        previous = previous.AddMonths(-1);
                    }
                    else
                    {
                        next = previous.AddMonths(1);
                    }
                    break;
                // Any other Type, including null, is treated as daily.
                default:
                    previous = Util.BeginOfDay(d).AddSeconds(Time / 1000);
                    if (previous > d)
                    {
                        next = previous;
                        previous = previous.AddDays(-1);
                    }
                    else
                    {
                        next = previous.AddDays(1);
                    }
                    break;
            }

            if (Math.Abs((previous - d).TotalSeconds) < Math.Abs((next - d).TotalSeconds))
            {
                return previous;
            }
            else
            {
                return next;
            }
        }

        public static WTMSchedule Read(Dictionary<string, object> data, string prefix = "")
        {
            // Uses direct casts, so Time must be stored as a boxed long, as Write stores it; a
            // boxed int throws InvalidCastException here, unlike in ReadArray.
            return new WTMSchedule((string)data[prefix + "Type"], (long)(data[prefix + "Time"]), (string)data[prefix + "ID"]);
        }

        public static WTMSchedule[] ReadArray(Dictionary<string, object> data)
        {
            var length = 0;
            // A missing Schedules.Length gives an empty array; when present, the length must be a
            // boxed int.
            if (data.ContainsKey("Schedules.Length")) length = (int)(data["Schedules.Length"]);
            var result = new List<WTMSchedule>();
            WTMSchedule sc;
            for (int i = 0; i < length; i++)
            {
                try
                {
                    // Time is stored as long and read back as int or long, whichever fits; a
                    // schedule that still cannot be read is logged and skipped rather than
                    // failing the whole array.
                    sc = new WTMSchedule((string)data[String.Format("Schedules[{0}].Type", i)], Convert.ToInt64(data[String.Format("Schedules[{0}].Time", i)]));
                    // ID is optional and taken only when it is a string, so a missing or null ID
                    // leaves the constructor's null.
                    if (data.ContainsKey(String.Format("Schedules[{0}].ID", i)) && data[String.Format("Schedules[{0}].ID", i)] is string)
                    {
                        sc.ID = (string)data[String.Format("Schedules[{0}].ID", i)];
                    }
                    result.Add(sc);
                }
                catch (Exception e)
                {
                    Logger.LogError(e.Message + "\n" + e.StackTrace);
                }
            }

            return result.ToArray();
        }

        public static void WriteArray(WTMSchedule[] schedules, Dictionary<string, object> data)
        {
            // Writes the length plus three indexed keys per schedule, such as Schedules[0].Type,
            // matching the keys ReadArray looks up. Like WTMachine.Write it uses Add, so none of
            // these keys may already exist, and a null element throws NullReferenceException.
            if (schedules == null)
            {
                data.Add("Schedules.Length", 0);
            }
            else
            {
                data.Add("Schedules.Length", schedules.Length);
                for (int i = 0; i < schedules.Length; i++)
                {
                    data.Add(String.Format("Schedules[{0}].Type", i), schedules[i].Type);
                    data.Add(String.Format("Schedules[{0}].Time", i), schedules[i].Time);
                    data.Add(String.Format("Schedules[{0}].ID", i), schedules[i].ID);
                }
            }
        }
    }
}

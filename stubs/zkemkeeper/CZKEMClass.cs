// Stand-in for the attendance clock SDK's COM interop class (zkemkeeper.CZKEMClass), which
// can't be had here. The clock itself is a text file devices/<ip>.txt in the working folder:
// "Key=Value" info lines and one "log=<user id> <verify mode> <in-out mode> <yyyy-MM-dd HH:mm:ss> <work code>"
// line per record. Only the members the program calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace zkemkeeper
{
    public class CZKEMClass
    {
        class Record
        {
            public string UserId;
            public int VerifyMode, InOutMode, WorkCode;
            public DateTime Time;
        }

        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        Dictionary<string, string> info;
        List<Record> records;
        Queue<Record> readable = new Queue<Record>();
        int lastError;

        /// <summary>
        /// The key is ignored, so Connect_Net succeeds with any key. In the SDK the key is sent
        /// when connecting, and a device set to another key refuses the connection.
        /// </summary>
        public void SetCommPassword(int commKey) { }

        public bool Connect_Net(string ip, int port)
        {
            string file = Path.Combine("devices", ip + ".txt");
            info = null;
            if (!File.Exists(file)) { lastError = -1; return false; }
            info = new Dictionary<string, string>();
            records = new List<Record>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key != "log") { info[key] = value; continue; }
                string[] f = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                records.Add(new Record
                {
                    UserId = f[0],
                    VerifyMode = int.Parse(f[1]),
                    InOutMode = int.Parse(f[2]),
                    Time = DateTime.ParseExact(f[3] + " " + f[4], TimeFormat, CultureInfo.InvariantCulture),
                    WorkCode = int.Parse(f[5]),
                });
            }
            lastError = 0;
            return true;
        }

        public void Disconnect() { info = null; readable.Clear(); }

        /// <summary>
        /// Only reports whether a clock file is open. The SDK's EnableDevice with false also locks
        /// the device's keypad while data is read; nothing is locked here.
        /// </summary>
        public bool EnableDevice(int machineNumber, bool enabled) { return info != null; }

        public bool ReadGeneralLogData(int machineNumber)
        {
            return Fill(records);
        }

        public bool ReadTimeGLogData(int machineNumber, string from, string to)
        {
            if (info == null) return Fill(null);
            DateTime start = DateTime.ParseExact(from, TimeFormat, CultureInfo.InvariantCulture);
            DateTime end = DateTime.ParseExact(to, TimeFormat, CultureInfo.InvariantCulture);
            return Fill(records.Where(r => r.Time >= start && r.Time <= end).ToList()) && readable.Count > 0;
        }

        bool Fill(List<Record> list)
        {
            readable.Clear();
            if (info == null) { lastError = -1; return false; }
            foreach (var r in list) readable.Enqueue(r);
            lastError = 0;
            return true;
        }

        public bool SSR_GetGeneralLogData(int machineNumber, out string enrollNumber, out int verifyMode, out int inOutMode,
            out int year, out int month, out int day, out int hour, out int minute, out int second, ref int workCode)
        {
            enrollNumber = null; verifyMode = inOutMode = year = month = day = hour = minute = second = 0;
            if (info == null || readable.Count == 0) return false;
            Record r = readable.Dequeue();
            enrollNumber = r.UserId; verifyMode = r.VerifyMode; inOutMode = r.InOutMode; workCode = r.WorkCode;
            year = r.Time.Year; month = r.Time.Month; day = r.Time.Day;
            hour = r.Time.Hour; minute = r.Time.Minute; second = r.Time.Second;
            return true;
        }

        public bool GetLastError(ref int errorCode) { errorCode = lastError; return true; }

        public bool GetDeviceStatus(int machineNumber, int status, ref int value)
        {
            if (info == null) return false;
            switch (status)
            {
                case 2: value = records.Select(r => r.UserId).Distinct().Count(); return true;
                case 6: value = records.Count; return true;
                case 8: return int.TryParse(Info("UserCapacity"), out value);
                case 9: return int.TryParse(Info("AttLogCapacity"), out value);
                default: return false;
            }
        }

        string Info(string key)
        {
            return info != null && info.TryGetValue(key, out string value) ? value : "";
        }

        public bool GetFirmwareVersion(int machineNumber, ref string version) { version = Info("FirmwareVersion"); return info != null; }
        public bool GetDeviceMAC(int machineNumber, ref string mac) { mac = Info("Mac"); return info != null; }
        public bool GetSerialNumber(int machineNumber, out string serialNumber) { serialNumber = Info("SerialNumber"); return info != null; }
        public bool GetPlatform(int machineNumber, ref string platform) { platform = Info("Platform"); return info != null; }
        public bool GetProductCode(int machineNumber, out string productCode) { productCode = Info("ProductCode"); return info != null; }
        public bool GetVendor(ref string vendor) { vendor = Info("Vendor"); return info != null; }

        public bool GetDeviceStrInfo(int machineNumber, int infoIndex, out string value)
        {
            value = infoIndex == 1 ? Info("ManufactureTime") : "";
            return info != null && infoIndex == 1;
        }
    }
}

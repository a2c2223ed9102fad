/*
 * Static wrapper around one shared WTMachine: Connect drops any open connection, then points that
 * instance at a new IP, port and CommKey, and the other methods act on whichever device it last
 * targeted. Calls must follow Connect, and all callers share one connection.
 */
using System;
using System.Windows.Forms;
using zkemkeeper;


namespace RenlaRel
{
    static class ZKHelper
    {
        public static CZKEMClass zkec = new CZKEMClass();
        private static WTMachine sharedMachine = new WTMachine();

        public static string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public static bool Connect(string ip, int port = 4370, int commKey = 0)
        {
            if(sharedMachine.IsConnected) sharedMachine.Disconnect();
            sharedMachine.IP = ip;
            sharedMachine.Port = port;
            sharedMachine.CommKey = commKey;
            return sharedMachine.Connect();
        }

        public static void Disconnect()
        {
            sharedMachine.Disconnect();
        }

        public static AttLog[] GetAttLog()
        {
            return sharedMachine.GetAttLog();
        }

        public static AttLog[] GetAttLog(DateTime from, DateTime to)
        {
            return sharedMachine.GetAttLog(from, to);
        }

        /// <summary>
        /// LoadInfo runs first so DeviceInfo reflects the connected device.
        /// </summary>
        public static DeviceInfo GetDeviceInfo()
        {
            sharedMachine.LoadInfo();
            return sharedMachine.DeviceInfo;
        }
    }
}

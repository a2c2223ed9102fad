using System;
using System.Windows.Forms;
using zkemkeeper;


namespace RenlaRel
{
    /// <summary>
    /// Works through a single shared WTMachine. Connect drops any open connection first, so only
    /// one device is connected at a time.
    /// </summary>
    static class ZKHelper
    {
        public static CZKEMClass zkec = new CZKEMClass();
        private static WTMachine shareMachine = new WTMachine();

        public static string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// 4370 is the default port and 0 the default comm key.
        /// </summary>
        public static bool Connect(string ip, int port = 4370, int commKey = 0)
        {
            if(shareMachine.IsConnected) shareMachine.Disconnect();
            shareMachine.IP = ip;
            shareMachine.Port = port;
            shareMachine.CommKey = commKey;
            return shareMachine.Connect();
        }

        public static void Disconnect()
        {
            shareMachine.Disconnect();
        }

        public static AttLog[] GetAttLog()
        {
            return shareMachine.GetAttLog();
        }

        public static AttLog[] GetAttLog(DateTime from, DateTime to)
        {
            return shareMachine.GetAttLog(from, to);
        }

        public static DeviceInfo GetDeviceInfo()
        {
            shareMachine.LoadInfo();
            return shareMachine.DeviceInfo;
        }
    }
}

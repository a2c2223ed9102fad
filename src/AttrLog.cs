/*
 * Holds one verification record and renders it as a JavaScript object literal whose recordTime is
 * built with a Date constructor call.
 */
using System;

namespace RenlaRel
{
    public class AttrLog
    {

        public AttrLog(string userId, int verifyMode, int verifyState, DateTime verifyTime, int workCode)
        {
            UserId = userId;
            VerifyMode = verifyMode;
            VerifyState = verifyState;
            VerifyTime = verifyTime;
            WorkCode = workCode;
        }
        public string UserId { get; set; }
        public int VerifyMode { get; set; }
        public int VerifyState { get; set; }
        public DateTime VerifyTime { get; set; }
        public int WorkCode { get; set; }

        public string ToJS()
        {
            // Month is decremented because JavaScript Date months count from zero, so a Month of 3
            // is written as 2; doubled braces emit literal braces.
            return String.Format("{{userId:\"{0}\", verifyMode :{1}, verifyState :{2},recordTime: new Date({3},{4},{5},{6}, {7}, {8}),WorkCode:{9}}}", 
                 this.UserId, this.VerifyMode, this.VerifyState, this.VerifyTime.Year, this.VerifyTime.Month-1, this.VerifyTime.Day, 
                 this.VerifyTime.Hour, this.VerifyTime.Minute, this.VerifyTime.Second,this.WorkCode);
        }

    }
}

/*
 * Carries one error record: id, timestamp, set id, message, code and status. It is filled either
 * property by property after the empty constructor, or all at once through the six-argument
 * constructor, which copies each argument straight to its property.
 */
using System;
namespace ZalroVel
{
    public class ErrorHandling_Info
    {
        public long ID { get; set; }
        public DateTime DateStamp { get; set; }
        public long SetNameID { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorCode { get; set; }
        public int Status { get; set; }

        public ErrorHandling_Info()
        {

        }
        public ErrorHandling_Info(long _id, DateTime _dateStamp, long _setNameID, string _errorMsg, string _errorCode,int _status)
        {
            ID=_id;
            DateStamp=_dateStamp;
            SetNameID=_setNameID;
            ErrorMsg=_errorMsg;
            ErrorCode=_errorCode;
            Status=_status;
        }
    }
 }

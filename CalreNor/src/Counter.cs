/*
 * Counts events in two ways. Instances keep a private tally that is changed atomically through
 * Interlocked. Static fields hold shared totals for scans, inserts, purges and VSS attempts.
 */
using System;


using System.Threading;



namespace CalreNor
{
    public class Counter
    {
        private int iValue = 0;

        public Counter() { }

        /// <summary>
        /// Returns the value after the change, e.g. from 0 the first call returns 1 and a following
        /// decrement returns 0.
        /// </summary>
        public int Add_Increment()
        {
            return Interlocked.Increment(ref iValue);
        }

        public int Add_Decrement()
        {
            return Interlocked.Decrement(ref iValue);
        }

        public void Reset(){
            iValue = 0;
        }

        public static int Files_Selected = 0;
        public static int Files_Purged = 0,  Files_NotPurged = 0, Files_Scanned = 0, Files_Inserted = 0, Files_Skipped = 0, Scan_ExcpCount = 0,  LongPath_Files_Count = 0;
        public static int Files_Inserted_Excp = 0;
        public static double Bytes_Scanned = 0, Bytes_Inserted = 0;
        public static string Scan_Duration = "", Scan_Current_Filename = "";
        public static int Files_Per_Batch = Int32.MaxValue;

        public static int LongPathFile_CharLimit = 255;


        public static int VSS_Count = 0, VSS_Success = 0, VSS_Failed = 0;
        public static int BMR_Files_Scanned = 0;

        public static long Bytes_Purged = 0;
    }
}

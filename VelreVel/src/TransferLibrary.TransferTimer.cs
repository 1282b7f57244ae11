/*
 * Runs the FTP transfer on a background thread and uses a one-second timer as a watchdog that
 * aborts the FTP client once a transfer has run longer than the configured number of minutes. The
 * timer and the transfer thread share the running flag, the start timestamp and the
 * elapsed-seconds counter. A small helper also adds to the running byte total.
 */
using System;
using System.Threading;

namespace VelreVel
{
    public partial class TransferLibrary
    {
        /// <summary>
        /// FTP Transfer Threaded. Calls StartTransfer() function.
        /// </summary>
        public void StartTransferThread()
        {
            // The watchdog timer is enabled and the counter reset before the thread starts, so
            // timing covers the whole transfer; any exception here is only logged.
            try 
            {
                tFTPTransfer.Interval = 1000;
                tFTPTransfer.Tick += new EventHandler(tFTPTransfer_Tick);
                tFTPTransfer.Interval = 1000;
                intTransCNTR = 0;
                tFTPTransfer.Enabled = true;
                this.ST_TransferStatus = "Running";
                SR_TransferThread = new System.Threading.Thread(() => this.StartTransfer());               
                // Marked background so this thread does not keep the process alive on exit.
                SR_TransferThread.IsBackground = true;
                SR_TransferThread.Start();
            }
            catch (Exception exp) 
            {
                WriteLogFile("Excp(StartTransferThread()). Ex -- " + exp.Message.ToString(), 0, 1);
            }
        }////

        private void tFTPTransfer_Tick(Object sender, EventArgs e)
        {////
            tFTPTransfer.Interval = 1000;
            try
            {
                // A limit of zero turns the watchdog off.
                if (this.intDisconnectFTPAfter == 0)
                    return;
                // While no transfer runs, the start time keeps following the clock, so elapsed
                // time counts from roughly when the transfer began.
                if (!isTransFrRunning)
                {
                    dtDisconnectFTPAfter = DateTime.Now;
                    return;
                }
                if (strNpLog == "True" || strNpLog == "Trans")
                {
                    WriteLogFile("Calling tFTPTransfer_Tick()", 0, 1);
                    WriteLogFile("tFTPTransfer_Tick() => intTransCNTR : " + this.intTransCNTR, 0, 1);
                    WriteLogFile("tFTPTransfer_Tick() => intDisconnectFTPAfter : " + (this.intDisconnectFTPAfter * 60), 0, 1);
                }
                // Example: a limit of 5 minutes gives 300 seconds, so the abort happens at 301
                // elapsed seconds; Convert.ToInt32 rounds the fractional seconds.
                this.intTransCNTR = Convert.ToInt32((DateTime.Now - dtDisconnectFTPAfter).TotalSeconds);
                if (this.intTransCNTR > (this.intDisconnectFTPAfter * 60))
                {
                    WriteLogFile("File transfer maximum time(" + intDisconnectFTPAfter + ") reached. Logging out from server.", 1, 0);
                    // Resetting before the abort attempts means later ticks measure a fresh period
                    // even if both aborts throw.
                    this.intTransCNTR = 0;
                    dtDisconnectFTPAfter = DateTime.Now;
                    if (ftpClnt.Connected)
                    {
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Calling Logout() Begin", 0, 1);
                        }
                        // Abort and AbortTransfer have separate try blocks so a failure in the
                        // first still lets the second run.
                        try
                        {
                            ftpClnt.Abort();
                            this.intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;
                        }
                        catch (Exception exp)
                        {
                            WriteLogFile("Excp(tFTPTransfer_Tick()). Ex(1) : " + exp.Message.ToString(), 0, 1);
                        }
                        try
                        {
                            ftpClnt.AbortTransfer();
                            this.intTransCNTR = 0;
                            dtDisconnectFTPAfter = DateTime.Now;
                        }
                        catch (Exception exp)
                        {
                            WriteLogFile("Excp(tFTPTransfer_Tick()). Ex(2) : " + exp.Message.ToString(), 0, 1);
                        }
                        if (strNpLog == "True" || strNpLog == "Trans")
                        {
                            WriteLogFile("Calling Logout() End", 0, 1);
                        }
                    }
                }
            }
            catch(Exception exp)
            {
                WriteLogFile("Excp(tFTPTransfer_Tick()). Ex -- " + exp.Message.ToString(), 0, 1);
            }
        }////

        /// <summary>
        /// Adds one transferred chunk's size to the running byte total; any exception is swallowed.
        /// </summary>
        private void IncrementSplitFilesTransferred(long lngSplitCompSize)
        {
            try
            {
                FTPBytesTransferred = this.FTPBytesTransferred + lngSplitCompSize;
            }
            catch (Exception exp)
            {

            }
        }////
    }////
} ////End of Namespace

/*
 * Uploads every file under a local folder to an FTP server over several parallel connections and
 * records each upload whose size checks out in a SQL Server table. DoTransfers builds one shared
 * queue from sSourcePath and one Ftp client per session from the connection fields, then runs
 * StartTransfer for each client. Those tasks take items from the queue until it is empty, create
 * subfolders once under a shared lock, and compare local and remote sizes after each upload,
 * retrying or resuming on a mismatch. GetOrphanRecords reports local files whose name matches no
 * StoreName in the Catalog table. Errors and reports go to the debug log through WriteLogFile.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dart.Ftp;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;

namespace VelreVel
{
    public class Catalog
    {
        public int ID { get; set; }
        public String Filename { get; set; }
        public String Extension { get; set; }
        public String StoreName { get; set; }
    }

    /// <summary>
    /// Class FtpSessionReuse.
    /// </summary>
    public class FtpSessionReuse
    {
        /// <summary>
        /// TotalFilesSelected is set when the queue is built. TotalFilesTransferred counts files
        /// whose local and remote sizes ended equal.
        /// </summary>
        public long TotalFilesSelected;
        public long TotalFilesTransferred;
        /// <summary>
        /// Remote directories already created, shared by all sessions; StartTransfer reads it under
        /// lock(lstSubDir) so each folder is created once.
        /// </summary>
        private List<string> lstSubDir = new List<string>();
        public string sThrottle = "";
        public string sHost = "";
        public string sPort = "";
        public string sUName = "";
        public string sPassword = "";
        public string sAccount = "";
        /// <summary>
        /// Set to "Running" after each counted file and to "Completed" when a session finishes the
        /// queue; with several sessions, whichever writes last wins.
        /// </summary>
        public String TransferStatus;
        /// <summary>
        /// Length of the client array in DoTransfers; each entry is a separate Ftp client with its
        /// own connection.
        /// </summary>
        public int NumberOfConcurrentSessions = 6;
        /// <summary>
        /// DoTransfers sets this to "/"; directory names are formed by prefixing it to SubFolder.
        /// </summary>
        public string remotePath = "";
        /// <summary>
        /// Root of the local tree; its text is stripped from each file path to derive the
        /// subfolder.
        /// </summary>
        public string sSourcePath = "";
        public string strVersion;
        public string strBackupLog;
        public string strLog;
        private const int BACKUP_LOG = 0;
        private const int DEBUG_LOG = 1;
        public int intLogLevel = 0;
        public long lngLogSize = 0;

        #region WriteLogFile
        /// <summary>
        /// Same rules as the log writer in FtpModel: nothing is written while strVersion is empty
        /// or when nLevel exceeds intLogLevel, and any error is dropped.
        /// </summary>
        public void WriteLogFile(string strmessage, int nLevel, int LogType)
        {
            try
            {
                DateTime dt = DateTime.Now;

                if (intLogLevel >= nLevel)
                {
                    if (string.IsNullOrEmpty(strVersion))
                    {

                    }
                    else
                    {
                        string backupLogs = ' ' + dt.ToShortDateString() + ' ' + dt.ToLongTimeString() + ' ' + strmessage;

                        string devLogs = dt.ToShortDateString() + ' ' + dt.ToLongTimeString() + ' ' + strVersion + " : T : " + strmessage;

                        if (LogType == BACKUP_LOG)
                        {
                            StreamWriter sw = new StreamWriter(strBackupLog, true, Encoding.UTF8);
                            sw.WriteLine(backupLogs);
                            sw.Close();

                            Split_Logfile(strBackupLog);
                        }
                        else if (LogType == DEBUG_LOG)
                        {
                            StreamWriter sw = new StreamWriter(strLog, true, Encoding.UTF8);
                            sw.WriteLine(devLogs);
                            sw.Close();

                            Split_Logfile(strLog);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        #endregion
        #region Split_Logfile
        private void Split_Logfile(string sFilename)
        {
            FileInfo myFile = new FileInfo(sFilename);
            try
            {
                // Overwrites the public field with a fixed threshold on every call, so a value set
                // from outside does not apply here.
                lngLogSize = 52428800;
                long length = myFile.Length;
                if (length >= lngLogSize)
                {
                    string pureFilename = myFile.Name.Replace(myFile.Extension, string.Empty);
                    string directory = myFile.Directory.FullName;
                    string extension = myFile.Extension;
                    if (myFile.Exists)
                    {
                        // As in FtpModel, the file is moved to the first free name(n).ext in its
                        // directory.
                        int i = 0;
                        string NumStr;
                        do
                        {
                            i++;
                            NumStr = "(" + i + ")";
                        } while (File.Exists(directory + '\\' + pureFilename + NumStr + extension));
                        pureFilename += NumStr;
                    }
                    myFile.MoveTo(directory + '\\' + pureFilename + extension);
                }
            }
            catch (Exception ex)
            {
            }
        }
        #endregion


        /// <summary>
        /// Nothing in this method is awaited; transfers.Wait() holds the calling thread until every
        /// session task has finished.
        /// </summary>
        public async void DoTransfers()
        {
            // Create ConcurrentQueue<FtpTransfer>
            ConcurrentQueue<FtpTransfer> transferQueue = GetTransferQueue();

            // Start this number of concurent sessions
            Ftp[] sessions = new Ftp[NumberOfConcurrentSessions];
            // Each client gets its own session built from the same fields, with the same fallbacks
            // as Connect in FtpModel: throttle 0 and port 21 when the text does not convert.
            for (int i = 0; i < NumberOfConcurrentSessions; i++)
            {
                Ftp ftp = new Ftp();
                // Some common options

                #region CommontOptions

                int throttle;
                try
                {
                    throttle = Convert.ToInt32(sThrottle);
                }
                catch
                {
                    throttle = 0;
                }
                ftp.Session.MaxRate = throttle;//attempt to fix timedout exceptions

                int port;
                try
                {
                    port = Convert.ToInt32(sPort);
                }
                catch
                {
                    port = 21;
                }
                ftp.Session.RemoteEndPoint = new IPEndPoint(sHost, port);
                ftp.Session.Username = sUName;
                ftp.Session.Password = sPassword;
                ftp.Session.Account = sAccount;

                #endregion

                // Add to the session to the list
                sessions[i] = ftp;
            }

            // All sessions upload relative to the server root; StartTransfer changes into this
            // directory before its first transfer.
            remotePath = "/";
            // Create our Tasks
            var transfers = Task.WhenAll(
                sessions.Select(
                    session => StartTransfer(session, transferQueue, remotePath)
                )
            )
            ;

            // Open sessions and start tasks
            transfers.Wait();
        }


        /// <summary>
        /// Queues one upload per file under sSourcePath, subfolders included. SubFolder is the text
        /// between the root and the file name with backslashes removed: root C:\src and file
        /// C:\src\docs\a.txt give RemotePath a.txt and SubFolder docs, while a file directly in the
        /// root gets an empty SubFolder.
        /// </summary>
        private ConcurrentQueue<FtpTransfer> GetTransferQueue()
        {
            // Build a test list from all local files that are visible to the current user
            var transfers = new ConcurrentQueue<FtpTransfer>();

            string[] srcFiles = Directory.GetFiles(sSourcePath, "*.*", SearchOption.AllDirectories);
            foreach (string srcFilename in srcFiles)
            {
                transfers.Enqueue
                (
                    new FtpTransfer 
                    {
                        LocalPath = srcFilename,
                        RemotePath = Path.GetFileName(srcFilename), 
                        Upload = true,
                        SubFolder = srcFilename.Replace(sSourcePath, "").Replace(Path.GetFileName(srcFilename), "").Replace("\\","") 
                    }
                );
            }

            TotalFilesSelected = transfers.Count;
            return transfers;
        }

        /// <summary>
        /// Runs one session: connects, authenticates and changes to remotePath, then dequeues until
        /// the shared queue is empty. TryDequeue can fail when another session took the last item,
        /// which simply loops back to the IsEmpty check. An exception outside the insert's own
        /// catch ends this session, closes its connection and is logged; the items still queued
        /// remain for the other sessions.
        /// </summary>
        private Task StartTransfer(Ftp ftp, ConcurrentQueue<FtpTransfer> transferQueue, string remotePath)
        {
            // Declared outside the task but reset for each file, so each file's count starts at 0.
            int iRetryCount = 0;
            return Task.Run(() =>
            {
                #region StartTransfers
                try
                {
                    ftp.Connect();
                    ftp.Authenticate();

                    // Store current remote directory
                    string currentTargetDirectory = ftp.GetDirectory();

                    // Change to new remote directory
                    ftp.SetDirectory(remotePath);

                    while (!transferQueue.IsEmpty)
                    {
                        FtpTransfer currentOperation;
                        if (transferQueue.TryDequeue(out currentOperation))
                        {
                            iRetryCount = 0;
                            // Server path relative to remotePath used for size checks and deletes;
                            // SubFolder docs and RemotePath a.txt give docs/a.txt.
                            string sRemoteName = currentOperation.SubFolder == "" ? currentOperation.RemotePath : currentOperation.SubFolder + "/" + currentOperation.RemotePath;
                            #region CreateDirectory
                            if (currentOperation.SubFolder != "")
                            {
                                lock (lstSubDir)
                                {
                                    // The key is remotePath plus SubFolder, such as "/docs".
                                    // CreateDirectoryAsync adds it only when creation succeeds, so
                                    // a failed create is tried again for the next file in that
                                    // folder.
                                    if (!lstSubDir.Contains(remotePath + currentOperation.SubFolder))
                                    {
                                        // Waits for the directory before the upload below;
                                        // lstSubDir is shared by all sessions under this lock.
                                        CreateDirectoryAsync(ftp, remotePath + currentOperation.SubFolder).Wait();
                                    }
                                }
                            }
                            #endregion
                            long lngFileTransferedSize;
                            long lngOriginalFileSize;
                            bool bPutAgain;
                            // Each pass uploads, or downloads for a non-upload item, and then
                            // checks sizes; bPutAgain repeats the whole transfer after a remote
                            // copy has been deleted.
                            do
                            {
                                bPutAgain = false;
                                #region Put
                                //Send the FTP request
                                if (currentOperation.Upload)
                                {
                                    if (currentOperation.SubFolder == "")
                                        ftp.Put(currentOperation.LocalPath, currentOperation.RemotePath, Synchronize.Off);

                                    else
                                    {
                                        ftp.Put(currentOperation.LocalPath, currentOperation.SubFolder + "/" + currentOperation.RemotePath, Synchronize.Off);
                                    }
                                }
                                else
                                {
                                    ftp.Get(currentOperation.RemotePath, currentOperation.LocalPath, Synchronize.Off);
                                }
                                //Verify the Filesizes
                                #endregion

                                while (true)
                                {
                                    #region Verify and Retry
                                    // Compares the local file length with the remote size; equal
                                    // sizes end the check as a success.
                                    lngFileTransferedSize = new FileInfo(currentOperation.LocalPath.ToString()).Length;
                                    lngOriginalFileSize = ftp.GetSize(sRemoteName);
                                    if (lngOriginalFileSize == lngFileTransferedSize)
                                    {
                                        break;
                                    }

                                    WriteLogFile("StartTransfer() => Filename: " + currentOperation.LocalPath.ToString() + ", FTP Filesize: " + lngOriginalFileSize.ToString() + ", Local Filesize: " + lngFileTransferedSize.ToString(), 0, 1);
                                    // lngOriginalFileSize holds the remote size here. When it
                                    // exceeds the local length, resuming would only append, so the
                                    // remote copy is removed and bPutAgain asks the outer loop for
                                    // a fresh upload.
                                    if (lngOriginalFileSize > lngFileTransferedSize)
                                    {
                                        //Have to remove file if origfilesize more than file transfered..
                                        ftp.Delete(sRemoteName);
                                        
                                        iRetryCount++;
                                        // iRetryCount is reset for each file, so each file
                                        // gets at most three retries.
                                        bPutAgain = iRetryCount < 4;
                                        break;
                                    }
                                    else
                                    {
                                        // The remote copy is shorter, so the upload resumes from
                                        // the remote size and the loop checks again. This path
                                        // shares iRetryCount with the delete path, so retries of
                                        // both kinds together stop at the fourth mismatch.
                                        iRetryCount++;
                                        if (iRetryCount < 4)
                                        {
                                            if (!ftp.Features.Size || !ftp.Features.Restart)
                                                WriteLogFile("Server doesn't support features required to restart a Put", 0, 1);

                                            // Switch to IMAGE type as this transfer may
                                            // not resume with TYPE A on some platforms
                                            ftp.SetType(FileType.Image);

                                            // Get size of remote file from the server
                                            long fileSize = ftp.GetSize(sRemoteName);

                                            // Open the local file, move to current size and
                                            // upload the remaining data
                                            using (FileStream fs = File.OpenRead(currentOperation.LocalPath))
                                            {
                                                // With 700,000 of 1,000,000 bytes on the server, the
                                                // local file is read from byte 700,000 and those
                                                // bytes are stored at that remote offset.
                                                fs.Position = fileSize;
                                                ftp.Put(fs, sRemoteName, fileSize, StoreType.Store);
                                            }
                                        }
                                        else
                                            break;
                                    }
                                    #endregion
                                }
                            } while (bPutAgain);

                            // Only files whose sizes ended equal get a row and are counted; a file
                            // that ran out of retries is skipped without a row.
                            if (lngOriginalFileSize == lngFileTransferedSize)
                            {
                                #region Insert
                                try
                                {
                                    string chrCon = "Server=dbserver.example\\SQL2012;Integrated security=SSPI;database=TestFTP";
                                    // Each recorded file opens its own database connection and
                                    // inserts the local path and the size, passed as text.
                                    string strQuery = "INSERT INTO [Catalog] ([FileName], [FileSize])";
                                    strQuery += " VALUES (@FileName, @FileSize)";

                                    using (SqlConnection con = new SqlConnection(chrCon))
                                    {
                                        con.Open();
                                        using (SqlCommand command = new SqlCommand(strQuery, con))
                                        {
                                            // Makes ExecuteNonQuery calls from the parallel
                                            // sessions run one at a time on this object's lock,
                                            // even though each session has its own connection.
                                            lock (this)
                                            {
                                                command.CommandTimeout = 0;
                                                command.Parameters.AddWithValue("@FileName", currentOperation.LocalPath.ToString());
                                                command.Parameters.AddWithValue("@FileSize", lngFileTransferedSize.ToString());
                                                command.ExecuteNonQuery();
                                            }
                                            command.Dispose();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An insert failure is logged, but the file is still counted
                                    // as transferred below.
                                    WriteLogFile("Excp(StartTransfer(Ins)) => ex : " + ex.Message.ToString(), 0, 1);
                                }
                                #endregion
                                
                                TotalFilesTransferred++;
                                TransferStatus = "Running";
                            }
                        }
                    }
                    // Reached when this session finds the queue empty.
                    ftp.Close();
                    TransferStatus = "Completed";
                }
                catch (Exception ex)
                {
                    //This is to remove timedout established sessions
                    if (ftp.Connected)
                        ftp.Close();
                    WriteLogFile("Excp(StartTransfer()) => ex : " + ex.Message.ToString(), 0, 1);
                }

                #endregion
            });
        }

        /// <summary>
        /// Creates one remote directory on the given client. Success adds the name to lstSubDir;
        /// failure is only logged. The name is returned either way.
        /// </summary>
        public Task<string> CreateDirectoryAsync(Ftp ftp, string sDirName)
        {
            return Task.Run(() =>
            {

                try
            	{
                    ftp.CreateDirectory(sDirName);
                    lstSubDir.Add(sDirName);
            	}
    	        catch (Exception ex)
            	{
    	            WriteLogFile("Excp(CreateDirectoryAsync()) => ex : " + ex.Message.ToString(), 0, 1);
            	}
                return sDirName;
            });
        }

        /// <summary>
        /// Builds the same queue as GetTransferQueue, but first sets sSourcePath from the argument,
        /// so later uploads also use that root.
        /// </summary>
        private ConcurrentQueue<FtpTransfer> SearchOrphanRecords(string sSrcPath)
        {
            // Build a test list from all local files that are visible to the current user
            var transfers = new ConcurrentQueue<FtpTransfer>();
            sSourcePath = sSrcPath;
            string[] srcFiles = Directory.GetFiles(sSourcePath, "*.*", SearchOption.AllDirectories);
            foreach (string srcFilename in srcFiles)
            {
                transfers.Enqueue
                (
                    new FtpTransfer 
                    {
                        LocalPath = srcFilename,
                        RemotePath = Path.GetFileName(srcFilename), 
                        Upload = true,
                        SubFolder = srcFilename.Replace(sSourcePath, "").Replace(Path.GetFileName(srcFilename), "").Replace("\\","") 
                    }
                );
            }

            TotalFilesSelected = transfers.Count;
            return transfers;
        }

        /// <summary>
        /// Reads every row of the Catalog table from the given server, then walks each local file
        /// under sSrcPath. For each file not on the skip list, it counts rows whose StoreName
        /// equals the file name. A file with no such row is written to the debug log as its name,
        /// local path and subfolder, followed by a *** line. A failed query leaves the table empty,
        /// so nothing is reported.
        /// </summary>
        public async void GetOrphanRecords(string sSrcPath, string sServer)
        {
            DataTable Dtable = new DataTable();
            try
            {
                string sConnString = "Server=" + sServer + ";Integrated security=SSPI;database=SOLLAVAN";
                string query = "Select * from [Catalog]";

                using (SqlConnection con = new SqlConnection(sConnString))
                {
                    con.Open();
                    using (SqlCommand command = new SqlCommand(query, con))
                    {
                        SqlDataAdapter adpt = new SqlDataAdapter(query, con);
                        adpt.Fill(Dtable);
                        command.Dispose();
                    }

                }

            }
            catch (Exception ex)
            {
                WriteLogFile("Excp(StartTransfer(Ins)) => ex : " + ex.Message.ToString(), 0, 1);
            }
            if (Dtable != null && Dtable.Rows.Count > 0)
            {
                DataView dv = new DataView(Dtable);
                // Filters on the first row's StoreName with single quotes doubled so the value
                // stays one literal; it's.txt becomes it''s.txt.
                dv.RowFilter = "StoreName = '" + Convert.ToString(Dtable.Rows[0]["StoreName"]).Replace("'", "''") + "'";

                DataTable dt = dv.ToTable();
                // Build FTP transfers list
                ConcurrentQueue<FtpTransfer> transferQueue = SearchOrphanRecords(sSrcPath);

                while (!transferQueue.IsEmpty)
                {
                    FtpTransfer currentOperation;
                    if (transferQueue.TryDequeue(out currentOperation))
                    {
                        // The comparisons are exact and case-sensitive on the file name only; the
                        // last test skips any name containing that text.
                        if (currentOperation.RemotePath == "DR.ini" ||
                            currentOperation.RemotePath == "escrow.x01" ||
                            currentOperation.RemotePath == "Recover.z01" ||
                            currentOperation.RemotePath == "%session$info.ini" ||
                            currentOperation.RemotePath == "logs.zip" ||
                            currentOperation.RemotePath.Contains("backup!mdf{"))
                        {
                            //Skipping the listed files
                        }
                        else
                        {
                            int iCNT = 0;
                            for (int i = 0; i < Dtable.Rows.Count; i++)
                            {
                                if (currentOperation.RemotePath == Dtable.Rows[i]["StoreName"].ToString())
                                {
                                    iCNT += 1;
                                }
                            }

                            // A count of zero means no Catalog row has this file name.
                            if (iCNT == 0)
                            {
                                WriteLogFile(currentOperation.RemotePath, 0, 1);
                                WriteLogFile(currentOperation.LocalPath, 0, 1);
                                WriteLogFile(currentOperation.SubFolder, 0, 1);
                                WriteLogFile("***", 0, 1);
                            }
                        }
                    }
                }
            }
        }
    }
}

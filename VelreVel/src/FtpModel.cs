/*
 * Wraps one Dart.Ftp client for a file browser. The public calls hand a worker method and its
 * arguments to ftp.Start, and the workers do the remote work and pass listings back through
 * ftp.Marshal. Connect builds the client's session from the string fields, so those fields must be
 * filled before a connection is opened. Most worker errors are swallowed; Connect and the get
 * worker record theirs through WriteLogFile, which appends to one of two log files and moves a
 * file aside once it reaches lngLogSize.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dart.Ftp;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using Xceed.Zip;

namespace VelreVel
{
    public class FtpModel : ModelBase
    {
        /// <summary>
        /// The single client shared by every worker below, so all calls act on one session,
        /// connection and current remote directory.
        /// </summary>
        [NonSerialized]
        private Dart.Ftp.Ftp ftp = new Dart.Ftp.Ftp();
        
        public string LocalPath;
        
        /// <summary>
        /// Connection settings kept as text; Connect parses sThrottle and sPort and falls back to 0
        /// and 21 when they do not convert.
        /// </summary>
        public string sThrottle = "";
        public string sHost = "";
        public string sPort = "";
        public string sUName = "";
        public string sPassword = "";
        public string sAccount = "";
        /// <summary>
        /// strVersion gates all logging: while it is null or empty, WriteLogFile writes nothing.
        /// strBackupLog and strLog are the file paths for the two log types.
        /// </summary>
        public string strVersion;
        public string strBackupLog;
        public string strLog;
        /// <summary>
        /// LogType values accepted by WriteLogFile; any other value writes nothing.
        /// </summary>
        private const int BACKUP_LOG = 0;
        private const int DEBUG_LOG = 1;
        /// <summary>
        /// A message is written only when intLogLevel is at least the message's level, so at the
        /// default 0 only level-0 messages pass.
        /// </summary>
        public int intLogLevel = 0;
        /// <summary>
        /// Byte threshold at which Split_Logfile moves a log aside; at the default 0 any existing
        /// file meets it, so each write is followed by a move.
        /// </summary>
        public long lngLogSize = 0;


        public FtpModel()
        {
         
            try
            {
            }
            catch (Exception)
            {
            }
           
        }

        /// <summary>
        /// Appends one line to the backup or debug log, then lets Split_Logfile rotate that file;
        /// any exception, including one from a null path, is caught and dropped so logging does not
        /// interrupt the caller.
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
                        // Backup lines start with a space, then date, time and message; debug
                        // lines add strVersion and " : T : " before the message. Both use the
                        // current culture's short date and long time formats.
                        string backupLogs = ' ' + dt.ToShortDateString() + ' ' + dt.ToLongTimeString() + ' ' + strmessage;

                        string devLogs = dt.ToShortDateString() + ' ' + dt.ToLongTimeString() + ' ' + strVersion + " : T : " + strmessage;

                        if (LogType == BACKUP_LOG)
                        {
                            // Opened in append mode with UTF-8 and closed right away, so the file
                            // is not held open between messages and Split_Logfile can move it.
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

        /// <summary>
        /// Renames the log to name(n).ext, using the smallest n with no existing file. For example,
        /// debug.log becomes debug(1).log, or debug(2).log if debug(1).log exists; the next write
        /// then creates a fresh debug.log. Errors such as a missing file are swallowed.
        /// </summary>
        private void Split_Logfile(string sFilename)
        {
            FileInfo myFile = new FileInfo(sFilename);
            try
            {
                long length = myFile.Length;
                if (length >= lngLogSize)
                {
                    // Strips the extension text to get the base name used for the numbered copy.
                    string pureFilename = myFile.Name.Replace(myFile.Extension, string.Empty);
                    string directory = myFile.Directory.FullName;
                    string extension = myFile.Extension;
                    if (myFile.Exists)
                    {
                        
                        // Counts up from 1 until a numbered name is free in the same directory.
                        int i=0;
                        string NumStr;
                        do
                        {
                            i++;
                            NumStr = "(" + i + ")";
                        } while (File.Exists(directory + '\\' + pureFilename + NumStr + extension));
                        pureFilename += NumStr;
                    }
                    myFile.MoveTo(directory + '\\' + pureFilename  + extension);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public bool IsConnected
        {

            get
            {
                return ftp.Connected;
            }
        }
        /// <summary>
        /// Builds the session from the string fields, then connects and authenticates. Returns the
        /// client's Connected state, or false after logging any exception at level 0 to the debug
        /// log.
        /// </summary>
        public bool Connect()
        {
            bool isConnected = false;
            try
            {
                int throttle;
                try
                {
                    // Convert.ToInt32 throws on text such as "abc" and returns 0 for null; the
                    // catch turns a failed parse into 0, so MaxRate is then 0.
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
                    // 21 is the standard FTP control port, used when sPort is empty or not a
                    // number.
                    port = 21;
                }
                ftp.Session.RemoteEndPoint = new IPEndPoint(sHost, port);
                ftp.Session.Username = sUName;
                ftp.Session.Password = sPassword;
                ftp.Session.Account = sAccount;

                // Authenticate sends the username, password and account set above, so it has to
                // follow Connect.
                ftp.Connect();
                ftp.Authenticate();
                
                isConnected = ftp.Connected;
            }
            catch (Exception ex) {
                WriteLogFile("Error in Connect(). Err : " + ex.Message.ToString(), 0, DEBUG_LOG);
                isConnected = false; }
            return isConnected;
        }
        public void Abort()
        {
            try
            {
             ftp.Abort();
            }
            catch (Exception)
            {
            }
        }




        // Gets the current directory
        public string GetDirectory()
        {
            return ftp.GetDirectory();
        }

        // List contents of given path, according to pattern
        public void List(string path, string pattern)
        {
            try
            {
                // Path and pattern travel as one object array; listWorker reads them by index, so
                // this order must match.
                ftp.Start(new WaitCallback(listWorker), new object[] { path, pattern });
            }
            catch (Exception )
            {
            }
        }

        // Asynchronously operation callback
        private void listWorker(object state)
        {
            object[] parameters = (object[])state;
            string path = parameters[0] as string;
            string pattern = parameters[1] as string;

            // If listing fails, nothing is marshalled back, so the caller gets neither a listing
            // nor an error.
            try
            {
                // Do the list
                Listing listing = ftp.List(path, pattern, ListType.Full);

                // Finally control back to the main loop
                ftp.Marshal(listing, path, null);
            }
            catch (Exception )
            {
            }
        }






        public void ExecuteGetSession(string remotePath, string localPath)
        {
            try
            {
                // Arguments go as [remotePath, localPath], the order executeGetSessionWorker reads
                // them back.
                ftp.Start(new WaitCallback(executeGetSessionWorker), new object[] { remotePath, localPath });
            }
            catch (Exception )
            {
            }
        }

        private void executeGetSessionWorker(object state)
        {
            try
            {
                object[] parameters = (object[])state;
                // ToString throws on a null argument; the catch below logs that like any transfer
                // error.
                string remotePath = parameters[0].ToString();
                string localPath = parameters[1].ToString();
                
                // The worker opens its own connection and closes it after the transfer when the
                // client is not already connected; an existing connection is reused and kept open.
                bool ownsConnection = !ftp.Connected;
                if (ownsConnection)
                    this.Connect();
                ftp.Get(remotePath, localPath, Synchronize.Off);
                if (ownsConnection)
                    this.ftp.Close();
            }
            catch (Exception ex)
            {
                WriteLogFile("Error in executeGetSessionWorker(). Err : " + ex.Message, 0, DEBUG_LOG);
            }
        }





        public void ExecutePutSession(string localPath, string remotePath, string remoteFile)
        {
            try
            {
                // The array order [localPath, remotePath, remoteFile] must match the indexes read
                // in executePutSessionWorker.
                ftp.Start(new WaitCallback(executePutSessionWorker), new object[] { localPath, remotePath, remoteFile });
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Calls Connect unconditionally and closes the connection at the end. In between, it
        /// uploads into remotePath under the name remoteFile and sends back a fresh listing of that
        /// directory. An error at any step leaves the listing unsent and is not logged.
        /// </summary>
        private void executePutSessionWorker(object state)
        {
            try
            {
                object[] parameters = (object[])state;
                string localPath = parameters[0].ToString();
                string remotePath = parameters[1].ToString();
                string remoteFile = parameters[2].ToString();
                
                this.Connect();
                ftp.SetDirectory(remotePath);
                ftp.Put(localPath, remoteFile, Synchronize.Off);
                // Runs listWorker directly on this thread with an empty pattern, so the updated
                // listing is marshalled back before Close.
                listWorker(new object[] { remotePath, "" });
                this.ftp.Close();
            }
            catch (Exception )
            {
            }
        }




        /// <summary>
        /// Returns true when the server accepts entry as a directory to change into, and then
        /// changes back to the starting directory. A failed change returns false and leaves the
        /// directory where it was.
        /// </summary>
        public bool IsFileLink(string entry)
        {
            string currDir = ftp.GetDirectory();
            try
            {
                ftp.SetDirectory(entry);
            }
            catch
            {
                return false;
            }

            // Restores the directory remembered above, so a successful check leaves the current
            // directory unchanged.
            ftp.SetDirectory(currDir);
            return true;
        }

        public void CdUp()
        {
            try
            {
                // The worker needs no arguments, so null is passed as its state.
                ftp.Start(new WaitCallback(cdUpWorker), null);
            }
            catch (Exception )
            {
            }
        }

        private void cdUpWorker(object notUsed)
        {
            try
            {
                ftp.ChangeDirectoryUp();

                // Lists the new current directory with an empty path and pattern and marshals it
                // with an empty path, the same way cwdWorker does.
                ftp.Marshal(ftp.List(string.Empty, string.Empty, ListType.Full), string.Empty, null);
            }
            catch (Exception )
            {
            }
        }




        public void Cwd(string dir)
        {
            try
            {
                ftp.Start(new WaitCallback(cwdWorker), dir);
            }
            catch (Exception )
            {
            }
        }

        private void cwdWorker(object directory)
        {
            try
            {
                string dir = directory as string;

                // dir is null if a non-string was passed; it is handed on unchanged.
                ftp.SetDirectory(dir);

                ftp.Marshal(ftp.List(string.Empty, string.Empty, ListType.Full), string.Empty, null);
            }
            catch (Exception )
            {
            }
        }




        /// <summary>
        /// Replaces the client's session with the one stored in FtpSession.dat under the
        /// application base directory. A missing or unreadable file leaves the current session in
        /// place.
        /// </summary>
        private void DeserializeSession()
        {
             try
             {
                 ftp.Session = DeserializeSession<FtpSession>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpSession.dat"));
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Writes the client's current session to that same file, replacing its contents.
        /// </summary>
        private void SerializeSession()
        {
            try
            {
                SerializeSession<FtpSession>(ftp.Session, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpSession.dat"));
            }
            catch (Exception )
            {
            }
        }
    }
}

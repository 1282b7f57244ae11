/*
 * Provides task-based FTP operations over a client supplied by the caller; each method runs its
 * work on the thread pool through Task.Run and returns a listing where there is one. The
 * constructor and Bind load a saved session from FtpSession.dat through ModelBase and attach a
 * session to the client, and SerializeSession writes it back. ListAsync is the only method here
 * that opens a connection, so the client must already be connected, for example by ListAsync,
 * before the others are used.
 */
using System;
using System.Threading.Tasks;
using Dart.Ftp;
using System.IO;
using System.Diagnostics;
using System.Data.SqlClient;

namespace VelreVel
{
    [Serializable]
    public class FtpModelAsync : ModelBase
    {
        /// <summary>
        /// Bind reattaches a client; as a NonSerialized field it is not kept when this object is
        /// serialized.
        /// </summary>
        [NonSerialized] private Dart.Ftp.Ftp ftp;
        /// <summary>
        /// The session captured in the constructor. Bind installs it on any new client, and
        /// GetAsync and PutAsync set its ProgressSize.
        /// </summary>
        private Dart.Ftp.FtpSession Session;
        
        /// <summary>
        /// Loads the saved session onto the client before reading ftp.Session, so Session is the
        /// file's session when the load works and otherwise whatever session the client already
        /// had.
        /// </summary>
        public FtpModelAsync(Dart.Ftp.Ftp ftp)
        {
            this.ftp = ftp;
            DeserializeSession();
            this.Session = ftp.Session;
            SetSecurityDelegates(Session.Security);
            
        }

        /// <summary>
        /// Attaches a new client. The session that DeserializeSession loads onto it is then
        /// overwritten with the Session captured in the constructor, so the client ends up with
        /// that one.
        /// </summary>
        public void Bind(Dart.Ftp.Ftp ftp)
        {
            this.ftp = ftp;
            DeserializeSession();
            ftp.Session = Session;
        }

        #region ListAsync

        /// <summary>
        /// Connects and authenticates only when the client is not connected, then lists remoteRoot
        /// with an empty pattern. A failed connect or login closes any half-open connection first,
        /// so the next call starts from a disconnected client, and the error then faults the
        /// returned task.
        /// </summary>
        public Task<Listing> ListAsync(string remoteRoot, string Pattern)
        {
            return Task.Run(() =>
            {
                if (!ftp.Connected)
                {
                    try
                    {
                        ftp.Connect();
                        ftp.Authenticate();
                    }
                    catch (Exception ex)
                    {
                        //This is to remove timedout established sessions
                        if (ftp.Connected) ftp.Close();

                        throw ex;
                    }
                }
                    
                return ftp.List(remoteRoot, "", ListType.Full);
            });
        }

        #endregion

        #region CdUpAsync

        /// <summary>
        /// Moves to the parent directory and lists the new current directory; the task faults if
        /// either step throws.
        /// </summary>
        public Task<Listing> CdUpAsync()
        {
            return Task.Run(() =>
            {
                ftp.ChangeDirectoryUp();
                return ftp.List(string.Empty, string.Empty, ListType.Full);
            });
        }

        #endregion

        #region CwdAsync

        public Task<Listing> CwdAsync(string dir)
        {
            return Task.Run(() =>
            {
                ftp.SetDirectory(dir);
                return ftp.List(string.Empty, string.Empty, ListType.Full);
            });
        }

        #endregion

        #region GetAsync

        /// <summary>
        /// Downloads one file into a local stream, or a whole directory tree when isDirectory is
        /// set.
        /// </summary>
        public Task GetAsync(string remotePath, string localPath, bool resume, bool isDirectory)
        {
            return Task.Run(() =>
            {
                
                if (!isDirectory)
                {
                    // With resume, the existing local file is opened, which throws if it is
                    // missing, and data is written after its current end. Without resume, the file
                    // is created or truncated, so its length is 0.
                    using (FileStream fs = new FileStream(localPath, (resume ? FileMode.Open : FileMode.Create), FileAccess.Write))
                    {
                        // The download starts at the local length: a 4,096-byte partial file asks
                        // the server for data from byte 4,096.
                        fs.Position = fs.Length;
                        try
                        {
                            long fileSize = ftp.GetSize(remotePath);
                            // ProgressSize becomes one hundredth of the remote size, so 5,000,000
                            // bytes gives 50,000; if the size query fails, the previous value
                            // stays.
                            Session.ProgressSize = (int)(fileSize / 100);
                        }
                        catch (Exception) {

                        }

                        ftp.Get(remotePath, fs.Position, fs);
                    }
                }
                else
                {
                    // Copies the remote tree under localPath, appending the remote path converted
                    // to Windows form.
                    ftp.Get(null, remotePath, Path.Combine(localPath, UnixPath.ConvertToWindows(remotePath)), Synchronize.Off);
                }
            });            
        }

        #endregion

        #region PutAsync

        /// <summary>
        /// Uploads one file or a directory tree, then returns a listing of the server's current
        /// directory.
        /// </summary>
        public Task<Listing> PutAsync(string localPath, string remotePath, bool resume, bool unique, bool isDirectory)
        {
            return Task.Run(() =>
            {
                if (!isDirectory)
                {
                    using (FileStream fs = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                    {
                        // The progress step is one hundredth of the local size, so 1,000,000 bytes
                        // gives 10,000.
                        Session.ProgressSize = (int)(fs.Length / 100);
                        if (resume)
                        {
                            try
                            {
                                long offset = ftp.GetSize(remotePath);
                                // Resume starts reading the local file at the remote size, so
                                // 300,000 bytes already on the server skips that many. If the size
                                // query fails, the position stays 0 and the whole file is sent.
                                fs.Position = offset;
                            }
                            catch { }
                        }
                        // The stream position is also passed as the remote offset; unique selects
                        // StoreUnique instead of Store.
                        ftp.Put(fs as Stream, remotePath, fs.Position, unique ? StoreType.StoreUnique : StoreType.Store);
                    }
                }
                else 
                ftp.Put(null, localPath, remotePath, Synchronize.Off);
                
                return ftp.List(string.Empty, string.Empty, ListType.Full);
            });
        }
        #endregion


        #region ViewAsync

        /// <summary>
        /// Downloads to localPath, replacing any existing file, then opens it with the shell's
        /// default program. As async void it cannot be awaited by the caller.
        /// </summary>
        public async void ViewAsync(string remotePath, string localPath)
        {
            await GetAsync(remotePath, localPath, false, false);
            Process.Start(localPath);
        }
        #endregion

        #region DeleteAsync

        public Task DeleteAsync(string remotePath, bool isDirectory)
        {
            return Task.Run(() =>
            {
                if (isDirectory)
                    ftp.DeleteDirectory(remotePath);
                else
                    ftp.Delete(remotePath);
            });
        }

        #endregion
        #region CreateDirectoryAsync

        /// <summary>
        /// Creates "New Folder" in the current directory. On a ProtocolException it tries "New
        /// Folder (1)" through "New Folder (20)" in order and returns the first name that succeeds;
        /// with the first two names taken it returns "New Folder (2)". If the twentieth attempt
        /// also fails, that error faults the task, and any other exception type faults it at once.
        /// </summary>
        public Task<string> CreateDirectoryAsync()
        {
            return Task.Run(() =>
            {
                string origDirName = "New Folder";
                string newDirName = origDirName;
                string suffix = "";

                try
                {
                    ftp.CreateDirectory(newDirName);
                }
                catch (ProtocolException)
                {
                    for (int i = 1; i <= 20; i++)
                    {
                        suffix = " (" + i.ToString() + ")";
                        newDirName = origDirName + suffix;
                        try
                        {
                            ftp.CreateDirectory(newDirName);
                            break;
                        }
                        catch (ProtocolException e)
                        {
                            if (i == 20)
                                throw e;
                        }
                    }
                }
                return newDirName;
            });
        }

        #endregion

        #region Serialize & Deserialize

        /// <summary>
        /// Loads FtpSession.dat from the application base directory onto the client. Any failure,
        /// such as a missing file, is ignored, and the client keeps its session.
        /// </summary>
        private void DeserializeSession()
        {
             try
             {
                 ftp.Session = DeserializeSession<FtpSession>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpSession.dat"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the client's current session to the same file; ModelBase swallows write errors.
        /// </summary>
        public void SerializeSession()
        {
            SerializeSession<FtpSession>(ftp.Session, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FtpSession.dat"));
        }
        #endregion
    }
}

/*
 * Moves backup files to and from Amazon S3 (or an S3-compatible host), Dropbox and Google Drive,
 * and deletes them there. Each operation reads its account data from the static fields, so callers
 * set those before calling an instance method. S3 builds a new client for each call. Dropbox asks
 * for a new access token on each operation when refresh data is set. Google Drive reuses one
 * access token, cached on the instance for each token name. Dropbox and Drive requests go through
 * the private Http helper over HttpWebRequest, and each public method runs its work inside Try, so
 * an exception becomes a DebugLog line and a false or "" result instead of reaching the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Newtonsoft.Json.Linq;

namespace rbTransferPlugins
{
    /// <summary>
    /// The product's cloud transfer plug-in, as 002 (download), 005 and 008 (upload) and 007
    /// (delete) call it. The callers fill the static settings, then call one instance method.
    /// Objects are kept under FtpUsernName/SubFolder/StoreName: an S3 key (Amazon S3, or Wasabi
    /// when rbAWSRegionEndpoint is a host name) through AWSSDK.S3, a Dropbox path over its HTTP
    /// API. Google Drive goes over its v3 HTTP API with the OAuth token that the programs write
    /// under Json\&lt;GoogleDriveJasonName&gt; beside the executable. A failure is logged to DebugLog
    /// and returned as false or "".
    /// </summary>
    public class rbTransferPlugin
    {
        /// <summary>
        /// ClientVersion goes, with no separator, right before "rbTransferPlugin: " on each log
        /// line. DebugLog is the path of the log file, and an empty value turns logging off.
        /// </summary>
        public static string ClientVersion = "", DebugLog = "", BackupLog = "", SessionLog = "";
        public static int LogLevel;
        public static double LogSize;
        /// <summary>
        /// FtpUsernName is the first segment of each S3 key and Dropbox path that CloudPath builds.
        /// GoogleDriveJasonName names the token file or folder under Json beside the executable.
        /// </summary>
        public static string FtpUsernName = "", GoogleDriveJasonName = "";
        /// <summary>
        /// rbAWSRegionEndpoint is either a region system name such as "us-east-1" or a host name;
        /// S3Client tells them apart by the presence of a dot.
        /// </summary>
        public static string rbAWSAccessKey = "", rbAWSSecretKey = "", rbAWSBucketName = "", rbAWSRegionEndpoint = "";
        /// <summary>
        /// Dropbox_AccessKey and Dropbox_SecretKey are sent as client_id and client_secret when
        /// refreshing. Dropbox_AccessToken is replaced by each refresh, and is used as it stands
        /// when there is no refresh token or AccessKey.
        /// </summary>
        public static string Dropbox_AccessKey = "", Dropbox_SecretKey = "", Dropbox_RedirectUri = "", Dropbox_AccessToken = "", Dropbox_RefreshToken = "";
        /// <summary>Dropbox upload piece in MB (0: 8 MB); Dropbox_RetryCount: further tries of an upload.</summary>
        public static int Dropbox_ChunkSize, Dropbox_RetryCount;

        /// <summary>
        /// GD_API is the base for searching, creating folders, downloading and deleting. Uploads
        /// use the separate upload endpoint. GD_FOLDER is the MIME type that marks a Drive folder.
        /// </summary>
        private const string GD_API = "https://www.googleapis.com/drive/v3/files", GD_FOLDER = "application/vnd.google-apps.folder";
        /// <summary>
        /// Cache for GoogleToken: sGdToken is the access token and sGdTokenName is the
        /// GoogleDriveJasonName it was read for. A change of name makes the next call read and
        /// refresh again.
        /// </summary>
        private string sGdTokenName, sGdToken;

        private static string CloudPath(string sSubFolder, string sName)
        {
            // Empty or null parts are dropped before slashes and backslashes are trimmed from each
            // end of every part. Inner separators are kept. Example: "u1", "\Docs\", "a.zip" gives
            // "u1/Docs/a.zip", and an empty subfolder gives "u1/a.zip".
            return string.Join("/", new[] { FtpUsernName, sSubFolder, sName }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x.Trim('/', '\\')));
        }

        #region Amazon S3 / Wasabi
        private static AmazonS3Client S3Client()
        {
            var cred = new BasicAWSCredentials(rbAWSAccessKey, rbAWSSecretKey);
            string r = rbAWSRegionEndpoint ?? "";
            if (r.Contains("."))
                return new AmazonS3Client(cred, new AmazonS3Config { ServiceURL = r.StartsWith("http") ? r : "https://" + r });
            return new AmazonS3Client(cred, RegionEndpoint.GetBySystemName(r));
        }

        public bool TransferUtilityUploadFileToAwsS3(string sStoreName, string sSourceFile, string sSubFolder, string sOrigName)
        {
            return Try("S3 upload " + sOrigName, () =>
            {
                // TransferUtility.Upload runs synchronously and picks a single or multipart upload
                // by file size. The client is disposed only after the upload has finished.
                // sOrigName only labels the log line.
                using (var s3 = S3Client()) new TransferUtility(s3).Upload(sSourceFile, rbAWSBucketName, CloudPath(sSubFolder, sStoreName));
                return true;
            });
        }

        public bool TransferUtilityDownloadFileFromAwsS3(string sStoreName, string sDownloadFile, string sSubFolder, string sOrigName)
        {
            return Try("S3 download " + sOrigName, () =>
            {
                using (var s3 = S3Client())
                    new TransferUtility(s3).Download(new TransferUtilityDownloadRequest { BucketName = rbAWSBucketName, Key = CloudPath(sSubFolder, sStoreName), FilePath = sDownloadFile });
                // Success is judged by the local file existing. A missing key makes Download
                // throw, which Try turns into false.
                return File.Exists(sDownloadFile);
            });
        }

        /// <summary>False when the object is not there (S3 reports no error for deleting a missing key).</summary>
        public bool DeleteFileFromAwsS3(string sStoreName, string sSubFolder, string sOrigName)
        {
            return Try("S3 delete " + sOrigName, () =>
            {
                using (var s3 = S3Client())
                {
                    string key = CloudPath(sSubFolder, sStoreName);
                    // The HEAD request must come first: it throws for a missing key, whereas
                    // DeleteObject alone would report success.
                    s3.GetObjectMetadata(rbAWSBucketName, key);
                    s3.DeleteObject(rbAWSBucketName, key);
                }
                return true;
            });
        }
        #endregion

        #region Dropbox
        private static string DropboxToken()
        {
            // Refreshes only when both a refresh token and an app key are set. Every Dropbox
            // operation calls this, so each upload attempt asks for a token of its own.
            if (!string.IsNullOrEmpty(Dropbox_RefreshToken) && !string.IsNullOrEmpty(Dropbox_AccessKey))
            {
                string body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(Dropbox_RefreshToken) +
                              "&client_id=" + Uri.EscapeDataString(Dropbox_AccessKey) + "&client_secret=" + Uri.EscapeDataString(Dropbox_SecretKey ?? "");
                // The new token is stored in the static field, so later calls without refresh data
                // reuse it. A refused refresh throws a WebException inside the caller's Try,
                // ending that operation.
                Dropbox_AccessToken = (string)JObject.Parse(Http("POST", "https://api.dropboxapi.com/oauth2/token", null, Encoding.ASCII.GetBytes(body), "application/x-www-form-urlencoded"))["access_token"];
            }
            return Dropbox_AccessToken;
        }

        /// <summary>The JSON argument of a Dropbox call, non-ASCII escaped as its header needs.</summary>
        private static string DbxArg(object o)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(o, new Newtonsoft.Json.JsonSerializerSettings { StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii });
        }

        /// <summary>Runs to its end before it returns: a single upload, or an upload session in Dropbox_ChunkSize pieces.</summary>
        public Task<bool> UploadFileToDropboxAsync(string sSubFolder, string sSourceFile, string sOrigName)
        {
            bool bOk = false;
            // Makes at most Dropbox_RetryCount + 1 attempts, treating a negative count as 0, and
            // stops at the first success. Example: RetryCount 2 gives up to three attempts, each
            // failure logged separately.
            for (int i = 0; i <= Math.Max(0, Dropbox_RetryCount) && !bOk; i++)
                bOk = Try("Dropbox upload " + sOrigName, () =>
                {
                    // Each attempt starts over with a new token and the file reopened from its
                    // start. The Dropbox name is the source file's own name, not a store name.
                    string tok = DropboxToken(), path = "/" + CloudPath(sSubFolder, Path.GetFileName(sSourceFile));
                    const string C = "https://content.dropboxapi.com/2/files/upload";
                    // Dropbox_ChunkSize is in MB: 4 gives 4,194,304 bytes. Zero or a negative
                    // value falls back to 8 MB.
                    int chunk = (Dropbox_ChunkSize > 0 ? Dropbox_ChunkSize : 8) * 1024 * 1024;
                    using (FileStream fs = File.OpenRead(sSourceFile))
                    {
                        // The buffer is no larger than the file. An empty file gives a zero-length
                        // buffer and goes up as an empty single upload.
                        byte[] buf = new byte[Math.Min(chunk, fs.Length)];
                        // The first piece is read before the size test, so the same bytes serve
                        // either the single upload or the session start.
                        int n = fs.Read(buf, 0, buf.Length);
                        if (fs.Length <= chunk)
                        {
                            Http("POST", C, tok, buf, "application/octet-stream", DbxArg(new { path, mode = "overwrite" }));
                            return true;
                        }
                        // The session start carries the first piece and an empty "{}" argument;
                        // later calls name the session by the session_id from its reply.
                        string sid = (string)JObject.Parse(Http("POST", C + "_session/start", tok, buf, "application/octet-stream", "{}"))["session_id"];
                        // off counts the bytes sent so far, which is the offset Dropbox expects in
                        // each cursor.
                        long off = n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                        {
                            // A short last piece is copied to its exact length so that Send
                            // declares only n bytes; full pieces reuse buf.
                            byte[] part = n == buf.Length ? buf : buf.Take(n).ToArray();
                            // The piece that reaches the file length goes to finish together with
                            // the commit. Example with 8 MB pieces: a 20 MB file goes start 8 MB,
                            // append at 8 MB, finish 4 MB at 16 MB; a 16 MB file goes start 8 MB,
                            // then finish 8 MB at 8 MB.
                            if (off + n < fs.Length)
                                Http("POST", C + "_session/append_v2", tok, part, "application/octet-stream", DbxArg(new { cursor = new { session_id = sid, offset = off } }));
                            else
                                Http("POST", C + "_session/finish", tok, part, "application/octet-stream",
                                    DbxArg(new { cursor = new { session_id = sid, offset = off }, commit = new { path, mode = "overwrite" } }));
                            off += n;
                        }
                    }
                    return true;
                });
            // All the work above has already run synchronously; the returned task is already
            // completed.
            return Task.FromResult(bOk);
        }

        public bool DownloadFileFromDropbox(string sSubFolder, string sStoreName, string sDownloadFile, string sOrigName)
        {
            return Try("Dropbox download " + sOrigName, () =>
            {
                // With no body, Http still sends POST with a zero length, and the argument travels
                // in the header. A failing request throws before File.Create runs, so no new local
                // file is made.
                Http("POST", "https://content.dropboxapi.com/2/files/download", DropboxToken(), null, null, DbxArg(new { path = "/" + CloudPath(sSubFolder, sStoreName) }), sDownloadFile);
                return File.Exists(sDownloadFile);
            });
        }

        public bool DeleteFileFromDropbox(string sStoreName, string sSubFolder, string sOrigName)
        {
            return Try("Dropbox delete " + sOrigName, () =>
            {
                // This endpoint takes its argument as a JSON body rather than in the
                // Dropbox-API-Arg header. A path that is not there returns an error status, which
                // becomes false.
                Http("POST", "https://api.dropboxapi.com/2/files/delete_v2", DropboxToken(), Encoding.UTF8.GetBytes(DbxArg(new { path = "/" + CloudPath(sSubFolder, sStoreName) })), "application/json");
                return true;
            });
        }
        #endregion

        #region Google Drive
        /// <summary>
        /// Reads the token saved for GoogleDriveJasonName (a folder holding the token file, or the
        /// file itself) and, where it has a refresh token and Json\credentials.json gives the
        /// client id and secret, asks for a fresh access token.
        /// </summary>
        public bool CreateGoogleDriveService()
        {
            // Also fills the token cache. An unreadable token file or a failed refresh gives
            // false, with a log line.
            return Try("Google Drive service", () => !string.IsNullOrEmpty(GoogleToken()));
        }

        private string GoogleToken()
        {
            // A null token is never served from the cache, so a read that gave no access token is
            // repeated on the next call.
            if (sGdToken != null && sGdTokenName == GoogleDriveJasonName) return sGdToken;
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Json");
            string at = Path.Combine(dir, GoogleDriveJasonName ?? "");
            // For a folder, the first entry Directory.GetFiles returns is used, and .NET does not
            // define that order. An empty folder makes First throw, which the caller's Try
            // catches.
            string file = Directory.Exists(at) ? Directory.GetFiles(at).First() : at;
            JObject tok = JObject.Parse(File.ReadAllText(file));
            string access = (string)tok["access_token"], refresh = (string)tok["refresh_token"];
            string cred = Path.Combine(dir, "credentials.json");
            // Without a refresh token or credentials.json, the saved access_token is used as it
            // stands, even if it has expired.
            if (!string.IsNullOrEmpty(refresh) && File.Exists(cred))
            {
                JObject c = JObject.Parse(File.ReadAllText(cred));
                // The client id and secret are taken from the "installed" section, then "web",
                // then the top level.
                JToken app = c["installed"] ?? c["web"] ?? c;
                string body = "grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refresh) +
                              "&client_id=" + Uri.EscapeDataString((string)app["client_id"]) + "&client_secret=" + Uri.EscapeDataString((string)app["client_secret"]);
                // The refreshed token is kept only in memory; the token file is not rewritten.
                access = (string)JObject.Parse(Http("POST", "https://oauth2.googleapis.com/token", null, Encoding.ASCII.GetBytes(body), "application/x-www-form-urlencoded"))["access_token"];
            }
            sGdTokenName = GoogleDriveJasonName;
            return sGdToken = access;
        }

        /// <summary>The id of the first file or folder of that name (under sParentId when given), or "".</summary>
        public string GoogleDriveCheckFileOrFolderExists(string sName, bool bFolder, string sParentId = "")
        {
            string id = "";
            Try("Google Drive find " + sName, () =>
            {
                // Backslash and quote are escaped for the Drive query syntax: O'Brien becomes name
                // = 'O\'Brien'. Trashed items are excluded. With bFolder false, files and folders
                // both match.
                string q = "name = '" + sName.Replace("\\", "\\\\").Replace("'", "\\'") + "' and trashed = false" +
                           (bFolder ? " and mimeType = '" + GD_FOLDER + "'" : "") + (string.IsNullOrEmpty(sParentId) ? "" : " and '" + sParentId + "' in parents");
                // fields=files(id) keeps the reply to ids. When several items share the name, the
                // first one listed wins.
                JArray files = (JArray)JObject.Parse(Http("GET", GD_API + "?fields=files(id)&q=" + Uri.EscapeDataString(q), GoogleToken(), null, null))["files"];
                id = files.Count > 0 ? (string)files[0]["id"] : "";
                return true;
            });
            // "" stands both for "not found" and for a failed request; only DebugLog tells them
            // apart.
            return id;
        }

        public string GoogleDriveCreateFolder(string sName, string sParentId = "")
        {
            string id = "";
            Try("Google Drive folder " + sName, () =>
            {
                // Drive accepts duplicate names, so this creates a second folder when one of that
                // name already exists.
                JObject meta = new JObject(new JProperty("name", sName), new JProperty("mimeType", GD_FOLDER));
                if (!string.IsNullOrEmpty(sParentId)) meta["parents"] = new JArray(sParentId);
                id = (string)JObject.Parse(Http("POST", GD_API + "?fields=id", GoogleToken(), Encoding.UTF8.GetBytes(meta.ToString()), "application/json"))["id"];
                return true;
            });
            return id;
        }

        /// <summary>A resumable upload (metadata, then the file in one PUT); gives the new file's id, or "".</summary>
        public string UploadFileToGoogleDrive(string sFolderId, string sName, string sSourceFile, string sOrigName)
        {
            string id = "";
            Try("Google Drive upload " + sOrigName, () =>
            {
                JObject meta = new JObject(new JProperty("name", sName));
                if (!string.IsNullOrEmpty(sFolderId)) meta["parents"] = new JArray(sFolderId);
                // The first request carries only the metadata; its reply gives the upload session
                // URL in the Location header. fields=id makes the final reply include the new id.
                HttpWebRequest req = Request("POST", "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable&fields=id", GoogleToken(), "application/json; charset=UTF-8");
                Send(req, Encoding.UTF8.GetBytes(meta.ToString()));
                string location;
                using (var resp = req.GetResponse()) location = resp.Headers["Location"];
                // The PUT goes to the session URL with no bearer token.
                HttpWebRequest put = Request("PUT", location, null, "application/octet-stream");
                // With buffering off and ContentLength set before GetRequestStream, the file
                // streams straight to the socket instead of being held in memory.
                put.AllowWriteStreamBuffering = false;
                using (FileStream fs = File.OpenRead(sSourceFile))
                {
                    put.ContentLength = fs.Length;
                    using (Stream rs = put.GetRequestStream()) fs.CopyTo(rs);
                }
                // The JSON reply to the PUT holds the id of the stored file.
                id = (string)JObject.Parse(Read(put))["id"];
                return true;
            });
            return id;
        }

        public string UploadFileToGoogleDriveTestConnection(string sFolderId, string sName, string sSourceFile, string sOrigName)
        {
            return UploadFileToGoogleDrive(sFolderId, sName, sSourceFile, sOrigName);
        }

        public bool DownloadFileFromGoogleDrive(string sFileId, string sFileName, string sDownloadFile, string sOrigName)
        {
            return Try("Google Drive download " + sOrigName, () =>
            {
                // alt=media returns the file content rather than its metadata; Http streams it
                // into sDownloadFile.
                Http("GET", GD_API + "/" + Uri.EscapeDataString(sFileId) + "?alt=media", GoogleToken(), null, null, null, sDownloadFile);
                return File.Exists(sDownloadFile);
            });
        }

        public bool DownloadFileFromGoogleDriveFS(string sFileId, string sFileName, string sDownloadFile, string sOrigName)
        {
            return DownloadFileFromGoogleDrive(sFileId, sFileName, sDownloadFile, sOrigName);
        }

        /// <summary>Deletes the file or folder with that id; the other arguments are only for the log.</summary>
        public bool DeleteFileFromGoogleDrive(string sFileId, string sLocalPath, string sName, string sOrigName)
        {
            return Try("Google Drive delete " + sOrigName, () =>
            {
                Http("DELETE", GD_API + "/" + Uri.EscapeDataString(sFileId), GoogleToken(), null, null);
                return true;
            });
        }
        #endregion

        #region HTTP and log
        /// <summary>
        /// The Authorization header is added only for a non-empty token, and ContentType only when
        /// one is given.
        /// </summary>
        private static HttpWebRequest Request(string sMethod, string sUrl, string sToken, string sContentType)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sUrl);
            req.Method = sMethod;
            if (!string.IsNullOrEmpty(sToken)) req.Headers["Authorization"] = "Bearer " + sToken;
            if (sContentType != null) req.ContentType = sContentType;
            return req;
        }

        private static void Send(HttpWebRequest req, byte[] body)
        {
            // HttpWebRequest needs ContentLength set before GetRequestStream is opened.
            req.ContentLength = body.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
        }

        private static string Read(HttpWebRequest req)
        {
            // GetResponse throws a WebException for an error status, so an error body is never
            // read here; only the exception message reaches the log.
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream())) return sr.ReadToEnd();
        }

        /// <summary>One request; the answer as text, or written to sSaveTo. sApiArg goes in Dropbox-API-Arg.</summary>
        private static string Http(string sMethod, string sUrl, string sToken, byte[] body, string sContentType, string sApiArg = null, string sSaveTo = null)
        {
            HttpWebRequest req = Request(sMethod, sUrl, sToken, sContentType);
            if (sApiArg != null) req.Headers["Dropbox-API-Arg"] = sApiArg;
            // A POST without a body still declares a zero Content-Length.
            if (body != null) Send(req, body);
            else if (sMethod == "POST") req.ContentLength = 0;
            // Without sSaveTo the reply comes back as text; with it, the body is copied into a new
            // or truncated file and "" is returned.
            if (sSaveTo == null) return Read(req);
            using (var resp = req.GetResponse())
            using (FileStream fs = File.Create(sSaveTo)) resp.GetResponseStream().CopyTo(fs);
            return "";
        }

        private static bool Try(string sWhat, Func<bool> fn)
        {
            // A false returned by fn itself, such as a missing downloaded file, is passed on
            // without a log line; only exceptions are logged, as "what - message".
            try { return fn(); }
            catch (Exception ex)
            {
                WriteLog(sWhat + " - " + ex.Message);
                return false;
            }
        }

        private static void WriteLog(string sMsg)
        {
            try
            {
                // Any failure while writing the log is swallowed, so logging never throws back
                // into Try. The timestamp uses the current culture's format.
                if (!string.IsNullOrEmpty(DebugLog))
                    File.AppendAllText(DebugLog, DateTime.Now + " : " + ClientVersion + "rbTransferPlugin: " + sMsg + Environment.NewLine);
            }
            catch { }
        }
        #endregion
    }
}

/*
 * Both public methods build a URL with Combine and a request with CreateRequest, which applies the
 * timeouts, and they report failures only through WriteLog to the RestoreLog file.
 * DownloadFileHTTP checks the local file's length on each attempt, so a retry after a broken
 * transfer continues from where the last one stopped. Results come back as a bool, and errors are
 * never thrown.
 */
using System;
using System.IO;
using System.Net;

namespace rbhttpdownload
{
    /// <summary>
    /// The product's HTTP download of stored files: HTTPURL + remote folder + stored name into a
    /// local file, resumed with a Range request when part of it is there, retried HttpRetryCount
    /// times; the progress text is in HTTPDownloadStatus.
    /// </summary>
    public static class rbhttpdownload
    {
        public static string HTTPURL = "";
        public static string HTTPDownloadStatus = "";
        /// <summary>   Timeouts in seconds (0: the framework's default). </summary>
        public static int HttpTimeOut;
        public static int HttpReadWriteTimeout;
        public static int HttpRetryCount = 3;
        public static string RestoreLog = "";
        public static string VERSION = "";
        public static int LOG_SIZE;
        public static int LogLevel;
        public static bool DLog;

        /// <summary>   True when the URL (sUrl + sFile) answers a HEAD request without an error. </summary>
        public static bool HTTPFileExists(string sUrl, string sFile)
        {
            try
            {
                HttpWebRequest req = CreateRequest(Combine(sUrl, sFile));
                req.Method = "HEAD";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode < 400;
            }
            catch (Exception ex)
            {
                // Any failure, including a 404 that GetResponse throws as a WebException, is
                // logged and read as the file being missing.
                WriteLog("HTTPFileExists(" + sUrl + sFile + ") - " + ex.Message);
                return false;
            }
        }

        /// <summary>   Downloads HTTPURL/sRemoteDir/sHostFile into sDestination; true when the file is complete. </summary>
        public static bool DownloadFileHTTP(string sDestination, string sHostFile, string sRemoteDir, double dFileSize, string sOrigName)
        {
            string sUrl = Combine(Combine(HTTPURL, sRemoteDir), sHostFile);
            // Runs HttpRetryCount + 1 attempts: 3 gives four, and 0 or a negative count gives one.
            for (int iTry = 0; iTry <= Math.Max(0, HttpRetryCount); iTry++)
            {
                try
                {
                    long lngStart = File.Exists(sDestination) ? new FileInfo(sDestination).Length : 0;
                    // A local file already as long as the expected size counts as done without a
                    // request.
                    if (dFileSize > 0 && lngStart >= dFileSize) return true;
                    HttpWebRequest req = CreateRequest(sUrl);
                    if (lngStart > 0) req.AddRange(lngStart);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (Stream sIn = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(sDestination, lngStart > 0 && resp.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create))
                    {
                        // The count starts at the file's length when appending; when the server
                        // ignored the Range and answered 200, the file was recreated and the count
                        // starts at 0.
                        long lngDone = fs.Position;
                        byte[] bBuffer = new byte[65536];
                        int iRead;
                        while ((iRead = sIn.Read(bBuffer, 0, bBuffer.Length)) > 0)
                        {
                            fs.Write(bBuffer, 0, iRead);
                            lngDone += iRead;
                            // For example, 524,288 of 1,048,576 bytes shows 50%.
                            HTTPDownloadStatus = "Downloading " + sOrigName + (dFileSize > 0 ? " (" + (int)(lngDone * 100 / dFileSize) + "%)" : "");
                        }
                    }
                    // Without a known size, any transfer that ends counts as complete.
                    return dFileSize <= 0 || new FileInfo(sDestination).Length >= dFileSize;
                }
                catch (Exception ex)
                {
                    WriteLog("DownloadFileHTTP(" + sUrl + ") try " + (iTry + 1) + " - " + ex.Message);
                }
            }
            return false;
        }

        private static HttpWebRequest CreateRequest(string sUrl)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sUrl);
            // Seconds become milliseconds, so 30 gives 30000.
            if (HttpTimeOut > 0) req.Timeout = HttpTimeOut * 1000;
            if (HttpReadWriteTimeout > 0) req.ReadWriteTimeout = HttpReadWriteTimeout * 1000;
            return req;
        }

        private static string Combine(string sBase, string sPart)
        {
            if (string.IsNullOrEmpty(sPart)) return sBase ?? "";
            return (sBase ?? "").TrimEnd('/') + "/" + Uri.EscapeDataString(sPart.Trim('/')).Replace("%2F", "/");
        }

        private static void WriteLog(string sMessage)
        {
            // Nothing is written when no log file is set.
            if (string.IsNullOrEmpty(RestoreLog)) return;
            // Errors while writing the log are swallowed so logging never breaks a download.
            try { File.AppendAllText(RestoreLog, " " + DateTime.Now + " [HTTP " + VERSION + "] " + sMessage + Environment.NewLine); }
            catch { }
        }
    }
}

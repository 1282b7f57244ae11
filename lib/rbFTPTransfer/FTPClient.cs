using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace rbFTPTransfer
{
    /// <summary>
    /// The product's .NET FTP client of the restore: a raw control connection (RawConnect, then the
    /// caller's own USER/PASS/ACCT through SendCommand), passive-mode SIZE and RETR with REST for
    /// resuming into a partly downloaded file, the last reply in FtpReplyCode/FtpReplyMessage and
    /// the transfer's progress in FtpDownloadStatus.
    /// </summary>
    public class FTPClient
    {
        private TcpClient tcpControl;
        private StreamReader srControl;
        private NetworkStream nsControl;

        public string Server { get; set; }
        public int ServerPort { get; set; } = 21;
        public string Username { get; set; }
        public string Password { get; set; }
        public string Account { get; set; }
        /// <summary>   Data connections are always passive (PASV); the flag is kept for the callers. </summary>
        public bool Passive { get; set; } = true;
        public bool FtpConnected { get; set; }
        public bool IsFtpFileDownloaded { get; set; }
        public string FtpDownloadStatus { get; set; } = "";
        public string FtpReplyCode { get; private set; }
        public string FtpReplyMessage { get; private set; }
        /// <summary>   Receive timeout of the control and data connections in seconds (0: none). </summary>
        public int FtpReceiveTimeout { get; set; }
        public string FtpLogFile { get; set; }
        public int FtpLogLevel { get; set; }
        public int FtpLogSize { get; set; }
        public string FtpLogVersion { get; set; }
        public bool FtpDLog { get; set; }
        public bool FtpShowProgress { get; set; }

        public bool Connected => tcpControl != null && tcpControl.Connected;

        /// <summary>   Opens the control connection and returns the server's greeting. </summary>
        public string RawConnect(string sServer, int iPort)
        {
            DisConnect();
            Server = sServer;
            ServerPort = iPort;
            tcpControl = new TcpClient();
            tcpControl.Connect(sServer, iPort);
            SetTimeout(tcpControl);
            nsControl = tcpControl.GetStream();
            srControl = new StreamReader(nsControl, Encoding.GetEncoding(28591));
            ReadReply();
            return FtpReplyMessage;
        }

        /// <summary>   Sends one command line and returns the whole reply. </summary>
        public string SendCommand(string sCommand)
        {
            byte[] bLine = Encoding.GetEncoding(28591).GetBytes(sCommand + "\r\n");
            nsControl.Write(bLine, 0, bLine.Length);
            ReadReply();
            Log("FTP> " + (sCommand.StartsWith("PASS", StringComparison.OrdinalIgnoreCase) ? "PASS ***" : sCommand) + " <= " + FtpReplyCode);
            return FtpReplyMessage;
        }

        public void DisConnect()
        {
            try
            {
                if (Connected)
                {
                    byte[] bLine = Encoding.ASCII.GetBytes("QUIT\r\n");
                    nsControl.Write(bLine, 0, bLine.Length);
                }
            }
            catch { }
            try { tcpControl?.Close(); } catch { }
            tcpControl = null;
            FtpConnected = false;
        }

        /// <summary>   The file's size on the server (SIZE), or -1. </summary>
        public long GetFTPFileSize(string sRemoteFile)
        {
            SendCommand("TYPE I");
            SendCommand("SIZE " + sRemoteFile);
            long lngSize;
            if (FtpReplyCode == "213" && long.TryParse(FtpReplyMessage.Substring(4).Trim(), out lngSize))
                return lngSize;
            return -1;
        }

        /// <summary>
        /// Downloads sRemoteFile into sLocalFile from byte lngStart on (REST, appending), lngTotal
        /// being the expected full length; sDisplayName names it in FtpDownloadStatus. Throws when
        /// the server refuses it or the connection breaks.
        /// </summary>
        public void GetFTPFile(string sRemoteFile, string sLocalFile, long lngStart, long lngTotal, string sDisplayName)
        {
            IsFtpFileDownloaded = false;
            if (lngStart < 0) lngStart = 0;
            SendCommand("TYPE I");
            using (TcpClient tcpData = OpenPassive())
            {
                if (lngStart > 0)
                {
                    SendCommand("REST " + lngStart);
                    if (FtpReplyCode != "350") lngStart = 0;
                }
                SendCommand("RETR " + sRemoteFile);
                if (FtpReplyCode != "150" && FtpReplyCode != "125")
                    throw new IOException(FtpReplyMessage);
                using (NetworkStream nsData = tcpData.GetStream())
                using (FileStream fs = new FileStream(sLocalFile, lngStart > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] bBuffer = new byte[65536];
                    long lngDone = lngStart;
                    DateTime dtStart = DateTime.Now;
                    int iRead;
                    while ((iRead = nsData.Read(bBuffer, 0, bBuffer.Length)) > 0)
                    {
                        fs.Write(bBuffer, 0, iRead);
                        lngDone += iRead;
                        if (FtpShowProgress || lngTotal > 0)
                        {
                            double dSeconds = Math.Max(0.001, (DateTime.Now - dtStart).TotalSeconds);
                            FtpDownloadStatus = "Downloading " + sDisplayName + " (" + (lngTotal > 0 ? (lngDone * 100 / lngTotal) + "%, " : "")
                                + ((lngDone - lngStart) / 1024 / dSeconds).ToString("0") + " KB/s)";
                        }
                    }
                }
            }
            ReadReply();
            if (FtpReplyCode != "226" && FtpReplyCode != "250")
                throw new IOException(FtpReplyMessage);
            IsFtpFileDownloaded = true;
            FtpDownloadStatus = "";
        }

        /// <summary>   Downloads the file of a session item the same way (resume from lngStart). </summary>
        public void GetFTPFileSessionInfo(string sRemoteFile, string sLocalFile, long lngStart, long lngTotal, string sDisplayName)
        {
            GetFTPFile(sRemoteFile, sLocalFile, lngStart, lngTotal, sDisplayName);
        }

        private TcpClient OpenPassive()
        {
            SendCommand("PASV");
            Match m = Regex.Match(FtpReplyMessage ?? "", @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
            if (FtpReplyCode != "227" || !m.Success)
                throw new IOException(FtpReplyMessage);
            string sHost = m.Groups[1].Value + "." + m.Groups[2].Value + "." + m.Groups[3].Value + "." + m.Groups[4].Value;
            int iPort = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
            if (sHost == "0.0.0.0") sHost = Server;
            TcpClient tcpData = new TcpClient();
            tcpData.Connect(sHost, iPort);
            SetTimeout(tcpData);
            return tcpData;
        }

        private void SetTimeout(TcpClient tcp)
        {
            if (FtpReceiveTimeout > 0)
                tcp.ReceiveTimeout = FtpReceiveTimeout * 1000;
        }

        /// <summary>   Reads one reply (a multi-line one up to its "ddd " line). </summary>
        private void ReadReply()
        {
            StringBuilder sb = new StringBuilder();
            string sLine = srControl.ReadLine();
            if (sLine == null)
            {
                FtpConnected = false;
                throw new IOException("The server closed the connection.");
            }
            sb.Append(sLine);
            if (sLine.Length > 3 && sLine[3] == '-')
            {
                string sEnd = sLine.Substring(0, 3) + " ";
                while ((sLine = srControl.ReadLine()) != null)
                {
                    sb.Append("\r\n").Append(sLine);
                    if (sLine.StartsWith(sEnd)) break;
                }
            }
            FtpReplyMessage = sb.ToString();
            FtpReplyCode = FtpReplyMessage.Length >= 3 ? FtpReplyMessage.Substring(0, 3) : "";
        }

        private void Log(string sMessage)
        {
            if (!FtpDLog || string.IsNullOrEmpty(FtpLogFile)) return;
            try { File.AppendAllText(FtpLogFile, " " + DateTime.Now + " [FTP " + FtpLogVersion + "] " + sMessage + Environment.NewLine); }
            catch { }
        }
    }
}

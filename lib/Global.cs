/// <summary>
/// Process-wide state that the restore (GarleVik), delete (FenneFen) and ZalroVel code share:
/// the FTP server kind seen at login, the multi-session FTP connections kept for reuse, and the
/// key of the rbEncrypt string cipher. The key is not in the code and stays a placeholder.
/// </summary>
public static class Global
{
    /// <summary>Set when the server's welcome message carries "$v15" (the advanced server).</summary>
    public static bool AdvFtpServer = false;
    public static bool ReuseFTPConnection = false;
    public static bool RECONNECT_SERVER = false;
    public static int SERVER_STATUS = 0;
    public static int DeQueueCount = 0;
    /// <summary>The sessions that FtpSession logs in, kept here so the next batch reuses them.</summary>
    public static Dart.Ftp.Ftp[] Ftpsessions = null;
    public static string ENC_KEY = "<ENC_KEY>";
}

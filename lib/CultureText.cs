/// <summary>
/// Status texts in the user's language, set by the restore and delete progress windows when they
/// load their culture file and read by the worker code that reports progress.
/// </summary>
public static class CultureText
{
    public static string sCompleteStatus = "";
    public static string sLoad = "";
    public static string sFileIndex = "";
    public static string sFileindex_Reset = "";
    public static string sFileindex_Update = "";
    public static string sLoad_Folders = "";
    public static string sConnected = "";
    public static string s_NotConnected = "";
    public static string s_Restoreinprogress = "";
    public static string s_Unabletoconnect = "";
    public static string sConnecting = "";
    public static string s_SysstateRestore = "";
    public static string s_SysstateRestoreTitle = "";
}

namespace VssLibrary
{
    /// <summary>
    /// The product's in-process VSS session (32-bit path): the same shadow-copy backup as
    /// RemoteExchClient.VssClient, called with four arguments.
    /// </summary>
    public class Session : RemoteExchClient.VssClient
    {
    }
}

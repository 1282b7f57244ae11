// Stand-in for the enums of the Dart PowerTCP FTP ActiveX control's interop assembly (namespace DartFtp;
// third-party, not served by any registry). Error values are the Winsock / control error numbers the product compares with.
namespace DartFtp
{
    public enum ErrorConstants
    {
        wsaEConnAborted = 10053,
        wsaEConnReset = 10054,
        wsaeTimedOut = 10060,
        wsaEConnRefused = 10061,
        wsaEHostUnReachable = 10065,
        wsaHostNotFound = 11001,
        wsaNoData = 11004,
        CantSetTransferType = 12011
    }

    public enum CommandConstants { Get, RetrieveBinaryData }

    public enum StatusConstants { }
}

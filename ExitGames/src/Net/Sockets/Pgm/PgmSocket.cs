using System.Net.Sockets;

namespace ExitGames.Net.Sockets.Pgm
{
    /// <summary>
    /// Windows' reliable multicast (PGM) sockets; other systems have no such protocol, and opening
    /// a socket fails there.
    /// </summary>
    public static class PgmSocket
    {
        public const ProtocolType PgmProtocolType = (ProtocolType)113;

        // socket options of the reliable multicast level (IPPROTO_RM), as wsrm.h numbers them
        internal const SocketOptionLevel PgmLevel = (SocketOptionLevel)113;
        internal const SocketOptionName SetSendInterface = (SocketOptionName)1007;
        internal const SocketOptionName AddReceiveInterface = (SocketOptionName)1008;
        internal const SocketOptionName HighSpeedIntranet = (SocketOptionName)1014;

        internal static Socket Create ()
        {
            return new Socket (AddressFamily.InterNetwork, SocketType.Rdm, PgmProtocolType);
        }
    }
}

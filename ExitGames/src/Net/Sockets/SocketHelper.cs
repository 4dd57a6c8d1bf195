/*
 * Builds a one-line diagnostic string from a SocketException, showing its ErrorCode,
 * SocketErrorCode and NativeErrorCode in that order.
 */
using System;
using System.Net.Sockets;


namespace ExitGames.Net.Sockets
{
    internal static class SocketHelper
    {
        #region Methods


        internal static String FormatSocketException (SocketException ex)
        {
            return String.Format ("ErrorCode={0}, SocketErrorCode={1}, NativeErrorCode={2}", ex.ErrorCode, ex.SocketErrorCode, ex.NativeErrorCode);
        }


        #endregion
    }
}

/*
 * Pairs a remote endpoint with a SocketError value and exposes both through read-only properties.
 * The fields are assigned only in the constructor of this sealed class, so the values never change
 * after creation.
 */
using System.Net.Sockets;
using System;
using System.Net;

namespace ExitGames.Net.Sockets
{
    public sealed class SocketDisconnectEventArgs : EventArgs
    {
        #region Constructors


        public SocketDisconnectEventArgs (EndPoint endPoint, SocketError socketError)
        {
            this.endPoint = endPoint;
            this.socketError = socketError;
        }


        #endregion


        #region Fields
        private EndPoint endPoint;
        private SocketError socketError;
        #endregion


        #region Properties


        public EndPoint RemoteEndPoint
        {
            get
            {
                return endPoint;
            }
        }


        public SocketError SocketError
        {
            get
            {
                return socketError;
            }
        }


        #endregion
    }
}

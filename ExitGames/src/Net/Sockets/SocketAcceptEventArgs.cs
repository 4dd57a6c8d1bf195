/*
 * Carries the remote endpoint of an incoming connection to event handlers. As a CancelEventArgs it
 * has an inherited Cancel flag that a handler can set, and the second constructor gives that flag
 * its starting value.
 */
using System.Net;
using System.ComponentModel;


namespace ExitGames.Net.Sockets
{
    public sealed class SocketAcceptEventArgs : CancelEventArgs
    {
        private readonly EndPoint remoteEndpoint;


        public SocketAcceptEventArgs (EndPoint remoteEndpoint) : base ()
        {
            this.remoteEndpoint = remoteEndpoint;
        }


        public SocketAcceptEventArgs (EndPoint remoteEndpoint, bool cancel) : base (cancel)
        {
            this.remoteEndpoint = remoteEndpoint;
        }


        public EndPoint RemoteEndpoint
        {
            get
            {
                return this.remoteEndpoint;
            }
        }
    }
}

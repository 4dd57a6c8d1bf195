using System;
using System.Net;

namespace ExitGames.Net.Sockets
{
    /// <summary>
    /// The received bytes are Buffer[Offset] to Buffer[Offset + BytesReceived - 1]; the buffer is
    /// reused for the next receive, so handlers read it before they return.
    /// </summary>
    public sealed class SocketReceiveEventArgs : EventArgs
    {
        public SocketReceiveEventArgs (byte[] buffer, int offset, int bytesReceived, EndPoint remoteEndPoint)
        {
            this.Buffer = buffer;
            this.Offset = offset;
            this.BytesReceived = bytesReceived;
            this.RemoteEndPoint = remoteEndPoint;
        }

        public byte[] Buffer { get; private set; }

        public int Offset { get; private set; }

        public int BytesReceived { get; private set; }

        public EndPoint RemoteEndPoint { get; private set; }
    }
}

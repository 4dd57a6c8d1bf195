/*
 * Start binds a UDP socket and reads datagrams on one background thread into one reused buffer,
 * raising Receive for each with the sender's address. Dispose sets a volatile flag and closes the
 * socket. The exception this causes in the blocked read ends the loop without a log entry, while
 * other socket errors are logged and the loop goes on.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Logging;

namespace ExitGames.Net.Sockets.Udp
{
    /// <summary>
    /// Receives the UDP datagrams sent to one endpoint; nothing is received before <see cref="Start"/>.
    /// </summary>
    public sealed class UdpReceiver : ISocketReceiver
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger ();

        private readonly IPEndPoint endPoint;
        private Socket socket;
        private volatile bool disposed;

        public UdpReceiver (IPEndPoint endPoint)
        {
            this.endPoint = endPoint;
        }

        public event EventHandler<SocketReceiveEventArgs> Receive;

        /// <summary>
        /// Binds the socket to the endpoint and raises <see cref="Receive"/> for each datagram, on a
        /// background thread, until disposed.
        /// </summary>
        public void Start ()
        {
            this.socket = new Socket (this.endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            this.socket.Bind (this.endPoint);
            new Thread (this.ReceiveLoop) { IsBackground = true, Name = "UdpReceiver " + this.endPoint }.Start ();
        }

        public void Dispose ()
        {
            this.disposed = true;
            if (this.socket != null)
            {
                this.socket.Close ();
            }
        }

        private void ReceiveLoop ()
        {
            // Large enough for any ordinary UDP datagram and reused on every pass, so handlers
            // read it before returning.
            var buffer = new byte[ushort.MaxValue];
            while (!this.disposed)
            {
                // A fresh wildcard endpoint of the bound family on each pass, because ReceiveFrom
                // needs one of that family and overwrites it with the sender's address.
                EndPoint remoteEndPoint = new IPEndPoint (this.endPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int bytesReceived;
                try
                {
                    bytesReceived = this.socket.ReceiveFrom (buffer, ref remoteEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    if (this.disposed)
                    {
                        return;
                    }

                    log.WarnFormat ("receive failed at {0}: {1}", this.endPoint, SocketHelper.FormatSocketException (ex));
                    // Skips only this pass, so one failed read does not stop receiving.
                    continue;
                }

                EventHandler<SocketReceiveEventArgs> handler = this.Receive;
                if (handler != null)
                {
                    // Runs on the receive thread, so the next datagram is not read until every
                    // handler returns.
                    handler (this, new SocketReceiveEventArgs (buffer, 0, bytesReceived, remoteEndPoint));
                }
            }
        }
    }
}

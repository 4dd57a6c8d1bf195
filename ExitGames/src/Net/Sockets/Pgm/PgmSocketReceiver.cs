/*
 * Listens for PGM sessions on one multicast endpoint. Start binds the socket, adds any given
 * receive interfaces and starts an accept thread. Each accepted session gets its own background
 * thread, which raises Receive for each read and is kept in a locked list so Dispose can close it.
 * Dispose sets the flag and closes the listening socket and every open session; the exceptions
 * this causes end the loops without a log entry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Logging;

namespace ExitGames.Net.Sockets.Pgm
{
    /// <summary>
    /// Receives what PGM senders send to a multicast group; nothing is received before
    /// <see cref="Start"/>.
    /// </summary>
    public sealed class PgmSocketReceiver : ISocketReceiver
    {
        private static readonly ILogger log = LogManager.GetCurrentClassLogger ();

        private readonly IPEndPoint endPoint;
        private readonly String[] bindInterfaces;
        /// <summary>
        /// Shared by the accept thread, the receive threads and Dispose, and touched only under its
        /// own lock.
        /// </summary>
        private readonly List<Socket> sessions = new List<Socket> ();
        private Socket socket;
        /// <summary>
        /// Volatile so the loops on other threads see Dispose's write and stay silent about the
        /// errors the closing causes.
        /// </summary>
        private volatile bool disposed;

        public PgmSocketReceiver (IPEndPoint endPoint)
            : this (endPoint, new String[0])
        {
        }

        /// <summary>
        /// Null or empty entries of <paramref name="bindInterfaces"/> leave the interface to the system.
        /// </summary>
        public PgmSocketReceiver (String ip, int port, String[] bindInterfaces)
            : this (new IPEndPoint (IPAddress.Parse (ip), port), bindInterfaces)
        {
        }

        private PgmSocketReceiver (IPEndPoint endPoint, String[] bindInterfaces)
        {
            this.endPoint = endPoint;
            this.bindInterfaces = bindInterfaces;
        }

        public event EventHandler<SocketReceiveEventArgs> Receive;

        public bool UseHighSpeedIntranet { get; set; }

        /// <summary>
        /// Joins the group and accepts every sender's session on a background thread; each session's
        /// data raises <see cref="Receive"/>.
        /// </summary>
        public void Start ()
        {
            this.socket = PgmSocket.Create ();
            this.socket.Bind (this.endPoint);
            foreach (String bindInterface in this.bindInterfaces)
            {
                if (!String.IsNullOrEmpty (bindInterface))
                {
                    // Each address is parsed here, so a malformed entry throws FormatException
                    // from Start after the socket is bound.
                    this.socket.SetSocketOption (PgmSocket.PgmLevel, PgmSocket.AddReceiveInterface, IPAddress.Parse (bindInterface).GetAddressBytes ());
                }
            }

            if (this.UseHighSpeedIntranet)
            {
                this.socket.SetSocketOption (PgmSocket.PgmLevel, PgmSocket.HighSpeedIntranet, true);
            }

            // A receiving PGM socket accepts one session per sender, as a stream server does.
            this.socket.Listen (int.MaxValue);
            new Thread (this.AcceptLoop) { IsBackground = true, Name = "PgmSocketReceiver " + this.endPoint }.Start ();
        }

        public void Dispose ()
        {
            this.disposed = true;
            if (this.socket != null)
            {
                this.socket.Close ();
            }

            lock (this.sessions)
            {
                this.sessions.ForEach (s => s.Close ());
            }
        }

        private void AcceptLoop ()
        {
            try
            {
                while (!this.disposed)
                {
                    // Blocks until a sender connects; when Dispose closes the socket, the block
                    // ends with an exception caught below.
                    Socket session = this.socket.Accept ();
                    lock (this.sessions)
                    {
                        this.sessions.Add (session);
                    }

                    new Thread (this.ReceiveLoop) { IsBackground = true }.Start (session);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException ex)
            {
                // Errors caused by Dispose are expected; only the others are logged.
                if (!this.disposed)
                {
                    log.ErrorFormat ("accept failed at {0}: {1}", this.endPoint, SocketHelper.FormatSocketException (ex));
                }
            }
        }

        private void ReceiveLoop (object state)
        {
            var session = (Socket)state;
            // One 65535-byte buffer per session, reused for every read of that session.
            var buffer = new byte[ushort.MaxValue];
            try
            {
                // Read once, so every event of this session reports the same endpoint.
                EndPoint remoteEndPoint = session.RemoteEndPoint;
                int bytesReceived;
                // Receive returns 0 when the sender ends the session, which ends the loop.
                while ((bytesReceived = session.Receive (buffer)) > 0)
                {
                    // The local copy cannot turn null between the check and the call. Handlers run
                    // on this session's thread, so two sessions can call them at the same time.
                    EventHandler<SocketReceiveEventArgs> handler = this.Receive;
                    if (handler != null)
                    {
                        handler (this, new SocketReceiveEventArgs (buffer, 0, bytesReceived, remoteEndPoint));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException ex)
            {
                if (!this.disposed)
                {
                    log.WarnFormat ("receive failed at {0}: {1}", this.endPoint, SocketHelper.FormatSocketException (ex));
                }
            }
            finally
            {
                // Runs however the loop ends, so a finished session is closed and leaves the list.
                session.Close ();
                lock (this.sessions)
                {
                    this.sessions.Remove (session);
                }
            }
        }
    }
}

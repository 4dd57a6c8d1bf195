/*
 * The constructor opens a PGM socket, binds it to any local address, sets the send interface if
 * one is given and connects to the group, so the sender can Send at once.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ExitGames.Net.Sockets.Pgm
{
    /// <summary>
    /// Sends to a PGM multicast group, through <c>bindInterface</c> where one is given.
    /// </summary>
    public sealed class PgmSocketSender : ISocketSender
    {
        private readonly Socket socket;

        public PgmSocketSender (String ip, int port, String bindInterface)
        {
            this.socket = PgmSocket.Create ();
            // Port 0 lets the system choose the local port.
            this.socket.Bind (new IPEndPoint (IPAddress.Any, 0));
            if (!String.IsNullOrEmpty (bindInterface))
            {
                // A malformed address throws FormatException from the constructor.
                this.socket.SetSocketOption (PgmSocket.PgmLevel, PgmSocket.SetSendInterface, IPAddress.Parse (bindInterface).GetAddressBytes ());
            }

            this.socket.Connect (new IPEndPoint (IPAddress.Parse (ip), port));
        }

        public void Send (byte[] data)
        {
            this.socket.Send (data);
        }

        public void Dispose ()
        {
            this.socket.Close ();
        }
    }
}

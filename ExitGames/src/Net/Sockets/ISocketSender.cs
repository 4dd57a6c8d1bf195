/*
 * Sends whole byte arrays over a socket and is disposable.
 */
using System;

namespace ExitGames.Net.Sockets
{
    public interface ISocketSender : IDisposable
    {
        void Send (byte[] data);
    }
}

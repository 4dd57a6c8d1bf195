using System;

namespace ExitGames.Net.Sockets
{
    /// <summary>
    /// Raises <see cref="Receive"/> for every datagram or block of data that arrives.
    /// </summary>
    public interface ISocketReceiver : IDisposable
    {
        event EventHandler<SocketReceiveEventArgs> Receive;
    }
}

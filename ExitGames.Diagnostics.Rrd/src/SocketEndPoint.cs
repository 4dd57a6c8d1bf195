namespace ExitGames.Diagnostics.Rrd
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Pairs an IP endpoint with the transport protocol used to reach it; both values are set once
    /// in the constructor and cannot change afterwards.
    /// </summary>
    public sealed class SocketEndPoint
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SocketEndPoint"/> class.
        /// </summary>
        /// <param name="endPoint">The IP endpoint.</param>
        /// <param name="protocolType">Type of the protocol.</param>
        public SocketEndPoint(IPEndPoint endPoint, ProtocolType protocolType)
        {
            this.EndPoint = endPoint;
            this.ProtocolType = protocolType;
        }

        /// <summary>
        /// Gets the IP endpoint.
        /// </summary>
        /// <value>The endpoint.</value>
        public IPEndPoint EndPoint { get; private set; }

        /// <summary>
        /// Gets the protocol type.
        /// </summary>
        /// <value>The type of the protocol.</value>
        public ProtocolType ProtocolType { get; private set; }
    }
}

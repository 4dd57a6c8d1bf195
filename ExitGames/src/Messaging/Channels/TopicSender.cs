using ExitGames.Logging;
using ExitGames.Net.Sockets;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// Sends messages over a socket.
	/// </summary>
	public class TopicSender
	{
		private readonly ISocketSender sender;

		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicSender"/> class.
		/// </summary>
		public TopicSender(ISocketSender sender)
		{
			this.sender = sender;
		}

		/// <summary>
		/// Sends a given <paramref name="message"/> to a socket.
		/// </summary>
		/// <param name="message">The message.</param>
		public void SendToSocket(TopicMessage message)
		{
			var buffer = message.Serialize();
			// The message is serialized and sent before logging, so an exception from Send skips
			// the log entry.
			this.sender.Send(buffer);

			if (log.IsDebugEnabled)
			{
				log.DebugFormat("sent message {0} on host {1} to socket with topic {2}", message, message.HostId, message.Topic);
			}
		}
	}
}

using System;
using System.Linq;
using ExitGames.Concurrency.Channels;
using ExitGames.Logging;
using ExitGames.Net.Sockets;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// Broadcast and receive messages over a socket.
	/// </summary>
	/// <remarks>
	/// <para>
	/// All messages of the currently joined topics will be received.
	/// </para>
	/// <para>
	/// Use <see cref="Subscribe"/> to join topics. The method will return a <see cref="TopicSubscription{T}"/> handle,
	/// which you need to dispose when you leave a topic.
	/// </para>
	/// <para>
	/// Publishers can send messages using <see cref="TopicSender"/>.
	/// </para>
	/// </remarks>
	public class TopicMessageReceiver : IDisposable
	{
		/// <summary>
		/// Compared with the id stamped on each incoming message to drop this host's own
		/// broadcasts, since multicast also loops them back to the sender.
		/// </summary>
		private readonly Guid hostId;
		private readonly ISocketReceiver receiver;

		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicMessageReceiver"/> class.
		/// </summary>
		public TopicMessageReceiver(ISocketReceiver socketReceiver, Guid hostId)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("created subscriber on host {0}", hostId);
			}

			receiver = socketReceiver;
			this.hostId = hostId;
			// Subscribing here means messages arriving before any handler is attached are
			// deserialized nowhere and dropped.
			receiver.Receive += this.OnSocketReceive;
		}

		/// <summary>
		/// Occurs when a message has been received.
		/// </summary>
		public event Action<TopicMessage> MessageReceived;

		/// <summary>
		/// Gets the host id.
		/// </summary>
		/// <value>The host id.</value>
		/// <remarks>
		/// May be used for <see cref="TopicMessage"/> tracking.
		/// </remarks>
		public Guid HostId
		{
			get { return this.hostId; }
		}

		/// <summary>
		/// Joins a topic.
		/// </summary>
		[CLSCompliant(false)]
		public TopicSubscription<T> Subscribe<T>(string topic, IPublisher<T> targetPublisher,
		                                         IMessageSerializer<T> serializer)
		{
			return new TopicSubscription<T>(this, topic, targetPublisher, serializer);
		}

		/// <summary>
		/// Releases the unmanaged resources and disposes of the managed resources used by the <see cref="T:System.ComponentModel.Component"/>.
		/// </summary>
		public void Dispose()
		{
			receiver.Receive -= OnSocketReceive;
		}

		private void OnSocketReceive(object sender, SocketReceiveEventArgs e)
		{
			// Switch to synchronized mode, since invocation list is not thread-safe.
			var messageReceived = MessageReceived;
			// With no subscribers the payload is not even deserialized.
			if (messageReceived != null)
			{
				TopicMessage message;
				if (!TopicMessage.Deserialize(e.Buffer, e.Offset, e.BytesReceived, out message))
				{
					if (log.IsWarnEnabled)
					{
						log.WarnFormat("host {0} could not deserialize message from endpoint {1}: {2}", HostId, e.RemoteEndPoint,
						               BitConverter.ToString(e.Buffer, e.Offset, e.BytesReceived));
					}

					// A malformed datagram is logged and discarded; it never reaches subscribers
					// and never throws into the socket receiver.
					return;
				}

				// Messages carrying this receiver's own host id are skipped, so a host never
				// handles what it published itself.
				if (message.HostId != hostId)
				{
					// Every subscriber sees every foreign message; filtering by topic happens in
					// each subscription.
					messageReceived(message);
					if (log.IsDebugEnabled)
					{
						log.DebugFormat("received message from foreign host {0} with topic {1}", HostId, message.Topic);
					}
				}
				else if (log.IsDebugEnabled)
				{
					log.DebugFormat("ignored message fro local host {0} with topic {1}", HostId, message.Topic);
				}
			}
		}
	}
}

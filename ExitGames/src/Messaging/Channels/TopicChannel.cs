using System;
using ExitGames.Concurrency.Channels;
using ExitGames.Concurrency.Fibers;
using ExitGames.Net.Sockets;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// A channel of one topic: published values go out over the socket, and values of this topic
	/// that other hosts publish reach its subscribers.
	/// </summary>
	public class TopicChannel<T> : IChannel<T>, IDisposable
	{
		private readonly string topic;
		private readonly IChannel<T> channel;
		private readonly TopicSender sender;
		private readonly Guid hostId;
		private readonly IMessageSerializer<T> serializer;
		private readonly TopicSubscription<T> subscription;

		[CLSCompliant(false)]
		public TopicChannel(string topic, IChannel<T> channel, ISocketSender socketSender, TopicMessageReceiver receiver, IMessageSerializer<T> serializer)
		{
			this.topic = topic;
			this.channel = channel;
			this.sender = new TopicSender(socketSender);
			this.hostId = receiver.HostId;
			this.serializer = serializer;
			this.subscription = receiver.Subscribe(topic, channel, serializer);
		}

		public void Publish(T message)
		{
			this.sender.SendToSocket(new TopicMessage(this.hostId, this.topic, this.serializer.Serialize(message)));
		}

		public IDisposable Subscribe(PoolFiber fiber, Action<T> receive)
		{
			return this.channel.Subscribe(fiber, receive);
		}

		public void Dispose()
		{
			this.subscription.Dispose();
		}
	}
}

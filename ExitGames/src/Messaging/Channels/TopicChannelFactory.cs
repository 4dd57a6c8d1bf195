using System;
using ExitGames.Concurrency.Channels;
using ExitGames.Logging;
using ExitGames.Net.Sockets;
using ExitGames.Net.Sockets.Pgm;
using ExitGames.Threading;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// Maintains a collection of <see cref="TopicChannel{T}"/> items.
	/// </summary>
	/// <typeparam name="T">Type of data, that send with all topics.</typeparam>
	/// <remarks>
	/// Each <typeparamref name="T"/> produced by publisher will be transmitted, with a different topic for each channel.
	/// </remarks>
	public class TopicChannelFactory<T> : SimpleBaseFactory<string, TopicChannel<T>>
	{
		/// <summary>
		/// True only when this factory created the sockets itself; sockets passed in by the caller
		/// stay open after Dispose.
		/// </summary>
		private readonly bool disposeSocket;
		private readonly IMessageSerializer<T> serializer;
		private readonly ISocketReceiver socketReceiver;
		private readonly ISocketSender socketSender;
		private readonly TopicMessageReceiver topicSubscriber;

		/// <summary>
		/// A new id per factory instance, so two factories in the same process also receive each
		/// other's messages.
		/// </summary>
		private readonly Guid hostId = Guid.NewGuid();

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicChannelFactory&lt;T&gt;"/> class.
		/// </summary>
		public TopicChannelFactory(IMessageSerializer<T> serializer, ISocketSender sender, ISocketReceiver receiver)
		{
			this.serializer = serializer;

			this.socketReceiver = receiver;
			this.socketSender = sender;
			this.disposeSocket = false;

			// All channels of this factory share one receiver and therefore one host id.
			this.topicSubscriber = new TopicMessageReceiver(this.socketReceiver, this.hostId);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicChannelFactory&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="ip">The IP.</param>
		/// <param name="port">The port.</param>
		public TopicChannelFactory(IMessageSerializer<T> serializer, string ip, int port)
			: this(serializer, ip, port, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicChannelFactory&lt;T&gt;"/> class.
		/// </summary>
		public TopicChannelFactory(IMessageSerializer<T> serializer, string ip, int port, string bindInterface)
		{
			this.serializer = serializer;

			// A null bindInterface is still passed, as a one-element array.
			var receiver = new PgmSocketReceiver(ip, port, new[] { bindInterface });
			this.socketReceiver = receiver;
			this.socketSender = new PgmSocketSender(ip, port, bindInterface);
			this.disposeSocket = true;

			this.topicSubscriber = new TopicMessageReceiver(this.socketReceiver, this.hostId);
			receiver.Start();
		}

		/// <summary>
		/// Gets the id of the local host used by created <see cref="TopicChannel{T}"/> instances.
		/// </summary>
		/// <value>The host id.</value>
		public Guid HostId
		{
			get { return this.hostId; }
		}

		/// <summary>
		/// Gets the message serializer.
		/// </summary>
		/// <value>The message serializer.</value>
		public IMessageSerializer<T> MessageSerializer
		{
			get { return this.serializer; }
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public override void Dispose()
		{
			// Channels are disposed before the sockets they send and receive through.
			base.Dispose();
			this.topicSubscriber.Dispose();

			if (this.disposeSocket)
			{
				this.socketSender.Dispose();
				this.socketReceiver.Dispose();
			}
		}

		/// <summary>
		/// Determines whether an item with the specified key exists.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">Returns the item with <param name="key"/>, when it exists or null, if key isn't found.</param>
		/// <returns>
		/// 	<c>true</c> if this instance exists the specified key; otherwise, <c>false</c>.
		/// </returns>
		[CLSCompliant(false)]
		public bool Exists(string key, out IChannel<T> value)
		{
			TopicChannel<T> existingValue;
			if (base.Exists(key, out existingValue))
			{
				value = existingValue;
				return true;
			}

			// A failed lookup returns null instead of the default of TopicChannel.
			value = null;
			return false;
		}

		/// <summary>
		/// Creates a new instance of item <paramref name="T"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>
		/// new instance of item <paramref name="T"/>.
		/// </returns>
		protected override TopicChannel<T> CreateItem(string key)
		{
			// Unlimited in size -- otherwise may block topic transceiver.
			IChannel<T> channel = new Channel<T>();
			return new TopicChannel<T>(key, channel, this.socketSender, this.topicSubscriber, this.serializer);
		}

		/// <summary>
		/// Requests the disposal of item <paramref name="T"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		protected override void DisposeItem(string key, TopicChannel<T> value)
		{
			value.Dispose();
		}
	}
}

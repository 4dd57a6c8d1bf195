using System;
using System.Linq;
using ExitGames.Concurrency.Channels;
using ExitGames.Logging;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// A record that specifies that the topic subscriber wants to receive messages about a particular subject. 
	/// </summary>
	/// <typeparam name="T">The message type.</typeparam>
	public class TopicSubscription<T> : IDisposable
	{
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		private readonly TopicMessageReceiver subscriber;
		private readonly IPublisher<T> targetPublisher;
		private readonly IMessageSerializer<T> serializer;
		private readonly string topic;

		/// <summary>
		/// Initializes a new instance of the <see cref="TopicSubscription&lt;T&gt;"/> class.
		/// </summary>
		[CLSCompliant(false)]
		public TopicSubscription(TopicMessageReceiver sourceSubscriber, string topic, IPublisher<T> targetPublisher, IMessageSerializer<T> serializer)
		{
			this.topic = topic;
			this.targetPublisher = targetPublisher;
			this.serializer = serializer;
			this.subscriber = sourceSubscriber;
			// Attached to the shared receiver, which delivers every foreign message; topic
			// filtering happens in ReceiveMessage.
			this.subscriber.MessageReceived += ReceiveMessage;
			
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("created subscription on host {0} for topic {1}", this.subscriber.HostId, this.Topic);
			}
		}

		/// <summary>
		/// Gets the source.
		/// </summary>
		/// <value>The source.</value>
		public TopicMessageReceiver Source
		{
			get { return this.subscriber; }
		}

		/// <summary>
		/// Gets the target.
		/// </summary>
		/// <value>The target.</value>
		[CLSCompliant(false)]
		public IPublisher<T> Target
		{
			get { return this.targetPublisher; }
		}

		/// <summary>
		/// Gets the topic.
		/// </summary>
		/// <value>The topic.</value>
		public string Topic
		{
			get { return this.topic; }
		}

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			// Detaching is the only way to stop delivery; an undisposed subscription keeps
			// publishing.
			this.subscriber.MessageReceived -= ReceiveMessage;

			if (log.IsDebugEnabled)
			{
				log.DebugFormat("disposed subscription on host {0} for topic {1}", this.subscriber.HostId, this.Topic);
			}
		}

		/// <summary>
		/// Redirects a <paramref name="message"/> coming from <see cref="TopicMessageReceiver"/> to the target <see cref="IPublisher{T}"/>.
		/// </summary>
		/// <param name="message">The messagr.</param>
		public void ReceiveMessage(TopicMessage message)
		{
			// Case-sensitive, culture-aware match; topics differing only in case are treated as
			// different topics.
			if (String.Compare(message.Topic, this.topic, false) == 0)
			{
				// Runs on the socket receive thread, so a slow serializer or publisher delays
				// every other subscriber.
				T value = this.serializer.Deserialize(message.Data);
				this.targetPublisher.Publish(value);

				if (log.IsDebugEnabled)
				{
					log.DebugFormat("published message from host {0} with topic {1}: {2}", message.HostId, message.Topic, value);
				}
			}
			else if (log.IsDebugEnabled)
			{
				log.DebugFormat("ignored message from host {0} with topic {1} (expected topic {2})", message.HostId, message.Topic,
				                this.topic);
			}
		}
	}
}

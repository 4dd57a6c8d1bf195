/*
 * Keeps subscriptions in a list guarded by its own lock. Publish copies the list under that lock,
 * then enqueues one call per subscriber on that subscriber's fiber, so delivery runs outside the
 * lock and each subscriber sees messages in its fiber's order.
 */
using System;
using System.Collections.Generic;
using ExitGames.Concurrency.Fibers;

namespace ExitGames.Concurrency.Channels
{
	/// <summary>
	/// Hands each published message to every subscriber, on that subscriber's fiber.
	/// </summary>
	public class Channel<T> : IChannel<T>
	{
		private readonly List<Subscription> subscriptions = new List<Subscription>();

		public void Publish(T message)
		{
			Subscription[] current;
			lock (this.subscriptions)
			{
				// Copying lets Subscribe or Dispose change the list while the loop runs; a
				// subscriber removed after the copy may still get this message.
				current = this.subscriptions.ToArray();
			}

			foreach (Subscription subscription in current)
			{
				Action<T> receive = subscription.Receive;
				subscription.Fiber.Enqueue(() => receive(message));
			}
		}

		public IDisposable Subscribe(PoolFiber fiber, Action<T> receive)
		{
			var subscription = new Subscription(this, fiber, receive);
			lock (this.subscriptions)
			{
				this.subscriptions.Add(subscription);
			}

			return subscription;
		}

		private sealed class Subscription : IDisposable
		{
			private readonly Channel<T> channel;

			public Subscription(Channel<T> channel, PoolFiber fiber, Action<T> receive)
			{
				this.channel = channel;
				this.Fiber = fiber;
				this.Receive = receive;
			}

			public PoolFiber Fiber { get; private set; }

			public Action<T> Receive { get; private set; }

			public void Dispose()
			{
				// Takes the same lock as Publish and Subscribe; disposing twice just finds nothing
				// to remove.
				lock (this.channel.subscriptions)
				{
					this.channel.subscriptions.Remove(this);
				}
			}
		}
	}
}

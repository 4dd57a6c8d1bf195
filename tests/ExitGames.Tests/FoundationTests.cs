/*
 * Checks three foundation pieces by what they do: a topic channel factory that hands out one
 * channel per key and disposes what it drops, an address collection that takes addresses as text,
 * and a pool fiber that runs queued and scheduled work. The factory test wires two factories to
 * one in-memory transport, so what one publishes reaches the other's channels at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Concurrency.Channels;
using ExitGames.Concurrency.Core;
using ExitGames.Concurrency.Fibers;
using ExitGames.Messaging.Channels;
using ExitGames.Net;
using Xunit;

namespace ExitGames.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void FactoryGetsOneItemPerKeyAndDisposesWhatItRemoves()
		{
			var transport = new MemoryTransport();
			var serializer = new StringSerializer();
			using (var factory = new TopicChannelFactory<string>(serializer, transport, transport))
			using (var remote = new TopicChannelFactory<string>(serializer, transport, transport))
			using (var inbox = new Inbox())
			{
				TopicChannel<string> channel = factory.Get("a");
				Assert.Same(channel, factory.Get("a"));
				inbox.Listen(channel);

				// A channel built outside the factory: Add refuses it for a key already held and
				// accepts it for a new one.
				var other = new TopicChannel<string>("a", new Channel<string>(), transport, new TopicMessageReceiver(transport, Guid.NewGuid()), serializer);
				Assert.False(factory.Add("a", other));
				Assert.True(factory.Add("b", other));

				// a removed channel is disposed: it no longer receives its topic
				Assert.True(factory.Remove("a"));
				Assert.False(factory.Remove("a"));
				IChannel<string> found;
				Assert.False(factory.Exists("a", out found));
				Assert.Null(found);
				inbox.Listen(factory.Get("c"));
				// "removed" is published before "c", so if the disposed channel still received,
				// the inbox would take "removed" first rather than "c".
				remote.Get("a").Publish("removed");
				remote.Get("c").Publish("c");
				Assert.Equal("c", inbox.Next());

				// Reset disposes every channel
				inbox.Listen(factory.Get("d"));
				factory.Reset();
				Assert.False(factory.Exists("c", out found));
				// Only e is subscribed after Reset, so the publications to c and d just before
				// must not reach the inbox.
				inbox.Listen(factory.Get("e"));
				remote.Get("c").Publish("reset");
				remote.Get("d").Publish("reset");
				remote.Get("e").Publish("e");
				Assert.Equal("e", inbox.Next());
			}
		}

		[Fact]
		public void IPAddressCollectionTakesAddressesAsText()
		{
			var addresses = new IPAddressCollection();
			addresses.Add("127.0.0.1");
			addresses.Add("::1");

			Assert.True(addresses.Contains("127.0.0.1"));
			Assert.False(addresses.Contains("127.0.0.2"));
			Assert.True(addresses.Remove("::1"));
			Assert.False(addresses.Remove("::1"));

			Assert.Throws<FormatException>(() => addresses.Add("not an address"));
			Assert.Throws<FormatException>(() => addresses.Contains("1.2.3.x"));
			Assert.Single(addresses);
		}

		[Fact]
		public void FiberRunsActionsInOrderInBatchesThroughItsExecutor()
		{
			var executor = new RecordingExecutor();
			var fiber = new PoolFiber(executor);
			var done = new ManualResetEventSlim();
			var entered = new ManualResetEventSlim();
			var gate = new ManualResetEventSlim();
			var order = new List<int>();

			// queued before Start: they wait, then run as one batch, held by the gate while more come
			fiber.Enqueue(() => { entered.Set(); gate.Wait(); });
			// The gate action and values 0 and 1 are queued before Start, so the first batch holds
			// 3; entered proves that batch is blocked in gate.Wait while values 2 to 99 queue
			// behind it.
			for (int i = 0; i < 100; i++)
			{
				int value = i;
				fiber.Enqueue(() => order.Add(value));
				if (i == 1)
				{
					fiber.Start();
					Assert.True(entered.Wait(5000));
				}
			}

			fiber.Enqueue(done.Set);
			gate.Set();
			Assert.True(done.Wait(5000));

			Assert.Equal(3, executor.BatchSizes[0]);
			// 102 is the gate action, the 100 value actions and done.Set.
			Assert.Equal(102, executor.ActionCount);
			for (int i = 0; i < 100; i++)
			{
				Assert.Equal(i, order[i]);
			}

			fiber.Dispose();
		}

		[Fact]
		public void FiberRunsScheduledActionsWhenDueUnlessCancelled()
		{
			var fiber = new PoolFiber();
			fiber.Start();
			var ran = new List<string>();
			var done = new ManualResetEventSlim();

			DateTime start = DateTime.UtcNow;
			fiber.Schedule(() => ran.Add("due"), 100);
			fiber.Schedule(() => ran.Add("cancelled"), 100).Dispose();
			fiber.Schedule(done.Set, 300);

			Assert.True(done.Wait(5000));
			// 290 rather than 300 leaves room for timer and clock granularity.
			Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(290));
			Assert.Equal(new[] { "due" }, ran);

			// after Stop nothing runs any more
			fiber.Schedule(() => ran.Add("stopped"), 50);
			// The 50 ms action was scheduled before Stop and the enqueued one comes after it;
			// sleeping 200 ms gives both time to run if they were going to.
			fiber.Stop();
			fiber.Enqueue(() => ran.Add("stopped"));
			Thread.Sleep(200);
			Assert.Equal(new[] { "due" }, ran);
		}

		/// <summary>
		/// Records each batch size and, as batches go through Execute(Action), one count per
		/// action; its fields are read only after done.Wait.
		/// </summary>
		private sealed class RecordingExecutor : IExecutor
		{
			public readonly List<int> BatchSizes = new List<int>();

			public int ActionCount;

			public void Execute(List<Action> actionList)
			{
				this.BatchSizes.Add(actionList.Count);
				actionList.ForEach(this.Execute);
			}

			public void Execute(Action action)
			{
				this.ActionCount++;
				action();
			}
		}
	}
}

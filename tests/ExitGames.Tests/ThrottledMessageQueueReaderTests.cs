/*
 * Tests the throttled message queue reader against a private MSMQ queue whose name gets a new GUID
 * per test instance, so the tests need a Windows host with Message Queuing. Messages are sent with
 * Send, and between steps Ids inspects the queue by peeking through a cursor, which leaves the
 * messages in place. Each test subscribes to the reader's events, starts it, and waits on
 * thread-safe collections or events with timeouts of a few seconds, so a reader that hangs fails
 * the test instead of blocking it. The last test reaches the private nested BatchExecutor by
 * reflection to check its error handling on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.Reflection;
using System.Threading;
using ExitGames.Concurrency.Core;
using ExitGames.Messaging;
using Xunit;

namespace ExitGames.Tests
{
	public class ThrottledMessageQueueReaderTests
	{
		private readonly string path = @".\private$\test-" + Guid.NewGuid();

		[Fact]
		public void DispatchesEveryMessageInOrderAndRemovesIt()
		{
			this.Send("one", "two", "three");
			var dispatched = new BlockingCollection<string>();
			var stopped = new ManualResetEventSlim();
			// Starts true and is ANDed with every dispatch, so it stays true only if each message
			// was still queued while its handler ran.
			bool queuedWhileDispatched = true;

			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				reader.DispatchInterval = TimeSpan.FromMilliseconds(50);
				reader.Dispatch += (r, q, message) =>
				{
					queuedWhileDispatched &= this.Contains(message.Id);
					dispatched.Add((string)message.Body);
				};
				reader.Stopped += r => stopped.Set();
				reader.Start();

				// Takes three items with a 5-second limit each and compares them in send order.
				Assert.Equal(new[] { "one", "two", "three" }, Enumerable.Range(0, 3).Select(i => this.Take(dispatched)));
				reader.Stop();

				// State is checked right after Stop returns, and the Stopped event is then awaited
				// with a timeout.
				Assert.Equal(ThrottledMessageQueueReaderState.StoppedByUser, reader.State);
				Assert.True(stopped.Wait(5000));
			}

			Assert.True(queuedWhileDispatched);
			// With the default remove behavior each message stays queued during its dispatch, and
			// all three are gone once the reader is disposed.
			Assert.Equal(0, this.Count());
		}

		[Fact]
		public void RemovesBeforeDispatchWhenToldTo()
		{
			this.Send("one", "two");
			var dispatched = new BlockingCollection<string>();
			// Starts false and is ORed with every dispatch, so any message still queued during its
			// handler turns it true.
			bool queuedWhileDispatched = false;

			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				// Only the first queue's setting is changed, because a reader built from one path
				// is expected to hold a single queue.
				reader.MessageQueues[0].MessageRemoveBehavior = MessageRemoveBehavior.BeforeDispatch;
				reader.Dispatch += (r, q, message) =>
				{
					queuedWhileDispatched |= this.Contains(message.Id);
					dispatched.Add((string)message.Body);
				};
				reader.Start();

				Assert.Equal("one", this.Take(dispatched));
				Assert.Equal("two", this.Take(dispatched));
			}

			Assert.False(queuedWhileDispatched);
			Assert.Equal(0, this.Count());
		}

		[Fact]
		public void StopsAfterTooManyDispatchTimeouts()
		{
			this.Send("slow");
			var release = new ManualResetEventSlim();
			var timedOut = new BlockingCollection<string>();
			var stopped = new ManualResetEventSlim();
			var dispatched = new BlockingCollection<string>();

			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				reader.DispatchTimeout = TimeSpan.FromMilliseconds(100);
				// With zero timeouts allowed, the first dispatch that runs past 100 ms stops the
				// reader.
				reader.MaxDispatchTimeoutCount = 0;
				reader.Dispatch += (r, q, message) =>
				{
					dispatched.Add((string)message.Body);
					// Blocks the handler for up to 10 seconds until release is set, far past the
					// 100 ms timeout.
					release.Wait(10000);
				};
				reader.Timeout += (r, message) => timedOut.Add((string)message.Body);
				reader.Stopped += r => stopped.Set();
				reader.Start();

				Assert.Equal("slow", this.Take(timedOut));
				Assert.True(stopped.Wait(5000));
				Assert.Equal(ThrottledMessageQueueReaderState.StoppedByTimeout, reader.State);
				release.Set();

				// started again once the slow dispatch is done, the reader dispatches what is queued
				Wait.Until(() => this.Count() == 0);
				this.Send("next");
				reader.Start();
				// dispatched still holds slow from the first run, so the second item taken is the
				// one from the restarted reader.
				Assert.Equal("slow", this.Take(dispatched));
				Assert.Equal("next", this.Take(dispatched));
			}
		}

		[Fact]
		public void StopsWhenADispatchHandlerThrowsAndKeepsTheMessage()
		{
			this.Send("bad");
			var errors = new BlockingCollection<Exception>();
			var stopped = new ManualResetEventSlim();

			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				reader.Dispatch += (r, q, message) => { throw new ApplicationException("handler failed"); };
				reader.Error += (r, ex) => errors.Add(ex);
				reader.Stopped += r => stopped.Set();
				reader.Start();

				Exception error;
				Assert.True(errors.TryTake(out error, 5000));
				Assert.Equal("handler failed", error.Message);
				Assert.True(stopped.Wait(5000));
				Assert.Equal(ThrottledMessageQueueReaderState.StoppedByException, reader.State);
			}

			// The message whose handler threw is still in the queue after the reader has stopped
			// and been disposed.
			Assert.Equal(1, this.Count());
		}

		[Fact]
		public void StartsOnceAndStopsWhenTheUserSays()
		{
			var stopped = new ManualResetEventSlim();
			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				reader.Stopped += r => stopped.Set();
				reader.Start();
				// A second Start while the reader is running must throw InvalidOperationException.
				Assert.Throws<InvalidOperationException>(() => reader.Start());

				reader.BeginStop();
				// BeginStop only requests the stop, and EndStop must report that the stop
				// completed within its wait.
				Assert.True(reader.EndStop(10));
				Assert.True(stopped.Wait(5000));
				Assert.Equal(ThrottledMessageQueueReaderState.StoppedByUser, reader.State);
				Assert.True(reader.IsStopped);
			}
		}

		[Fact]
		public void ARestartKeepsTheConfiguredNumberOfConcurrentDispatches()
		{
			var release = new ManualResetEventSlim();
			int running = 0;

			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				reader.Dispatch += (r, q, message) =>
				{
					Interlocked.Increment(ref running);
					release.Wait(10000);
					Interlocked.Decrement(ref running);
				};
				reader.Start();
				// Stop and then Start reuse the same reader. The check below is that this restart
				// does not add a second dispatch slot.
				reader.Stop();
				reader.Start();
				this.Send("one", "two");

				Wait.Until(() => Volatile.Read(ref running) > 0);
				// Once the first dispatch has begun, half a second leaves room for a second one to
				// start if the restart had raised the limit. The count must stay 1 while the
				// handler blocks.
				Thread.Sleep(500);
				Assert.Equal(1, Volatile.Read(ref running));
				release.Set();
			}
		}

		[Fact]
		public void AFailingActionOfABatchLetsTheRestOfTheBatchRun()
		{
			using (ThrottledMessageQueueReader reader = this.CreateReader())
			{
				var errors = new List<Exception>();
				reader.Error += (r, ex) => errors.Add(ex);
				// BatchExecutor is private and nested, so it is built by reflection with the
				// reader as its constructor argument and then used through IExecutor.
				var executor = (IExecutor)Activator.CreateInstance(typeof(ThrottledMessageQueueReader).GetNestedType("BatchExecutor", BindingFlags.NonPublic), reader);
				bool ranAfter = false;

				// The first action throws. The second must still run, and the exception must reach
				// the reader's Error event.
				executor.Execute(new List<Action> { () => { throw new InvalidOperationException("removal failed"); }, () => ranAfter = true });

				Assert.True(ranAfter);
				Assert.Equal("removal failed", errors.Single().Message);
			}
		}

		private ThrottledMessageQueueReader CreateReader()
		{
			// A 200 ms peek timeout keeps the reader's waits on an empty queue short, so Stop and
			// Dispose return quickly.
			return new ThrottledMessageQueueReader(this.path) { PeekTimeout = TimeSpan.FromMilliseconds(200) };
		}

		private void Send(params string[] bodies)
		{
			using (var queue = new MessageQueue(this.path))
			{
				// Each body is sent as its own message, in array order.
				Array.ForEach(bodies, queue.Send);
			}
		}

		private bool Contains(string id)
		{
			return this.Ids().Contains(id);
		}

		private int Count()
		{
			return this.Ids().Length;
		}

		private string[] Ids()
		{
			using (var queue = new MessageQueue(this.path))
			{
				// Peeking through a cursor reads each message without removing it.
				Cursor cursor = queue.CreateCursor();
				var ids = new System.Collections.Generic.List<string>();
				try
				{
					// The first peek reads the cursor's current message, and each later peek moves
					// to the next one.
					for (PeekAction action = PeekAction.Current; ; action = PeekAction.Next)
					{
						// With TimeSpan.Zero, a peek past the last message throws at once. That
						// exception ends the loop and returns the ids gathered so far, so an empty
						// queue gives an empty array.
						ids.Add(queue.Peek(TimeSpan.Zero, cursor, action).Id);
					}
				}
				catch (MessageQueueException)
				{
					return ids.ToArray();
				}
			}
		}

		private string Take(BlockingCollection<string> items)
		{
			string item;
			Assert.True(items.TryTake(out item, 5000), "nothing arrived");
			return item;
		}
	}
}

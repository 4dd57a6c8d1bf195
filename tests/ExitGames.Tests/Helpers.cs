/*
 * Test helpers: an in-memory socket transport, a UTF-8 string serializer, an inbox that gathers
 * channel messages on its own fiber, and a polling wait that fails the test on timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;
using ExitGames.Concurrency.Fibers;
using ExitGames.Messaging.Channels;
using ExitGames.Net.Sockets;
using Xunit;

namespace ExitGames.Tests
{
	/// <summary>
	/// A socket transport in memory: what is sent is received, at once, by every receiver attached.
	/// </summary>
	internal sealed class MemoryTransport : ISocketSender, ISocketReceiver
	{
		public event EventHandler<SocketReceiveEventArgs> Receive;

		public void Send(byte[] data)
		{
			// Sending delivers synchronously on the caller's thread to every current Receive
			// handler; with none attached the data is dropped.
			this.Deliver(data);
		}

		public void Deliver(byte[] data)
		{
			// The whole array is the payload, reported as coming from loopback port 1.
			this.Receive?.Invoke(this, new SocketReceiveEventArgs(data, 0, data.Length, new IPEndPoint(IPAddress.Loopback, 1)));
		}

		public void Dispose()
		{
		}
	}

	internal sealed class StringSerializer : IMessageSerializer<string>
	{
		public byte[] Serialize(string message)
		{
			return Encoding.UTF8.GetBytes(message);
		}

		public string Deserialize(byte[] data)
		{
			return Encoding.UTF8.GetString(data);
		}
	}

	/// <summary>
	/// Collects what a channel delivers on a fiber of its own.
	/// </summary>
	internal sealed class Inbox : IDisposable
	{
		private readonly PoolFiber fiber = new PoolFiber();
		private readonly BlockingCollection<string> items = new BlockingCollection<string>();

		public Inbox()
		{
			this.fiber.Start();
		}

		public Inbox Listen(ExitGames.Concurrency.Channels.IChannel<string> channel)
		{
			// The channel calls items.Add on the inbox fiber, while Next takes from the blocking
			// collection on the test thread.
			channel.Subscribe(this.fiber, this.items.Add);
			return this;
		}

		public string Next()
		{
			string item;
			Assert.True(this.items.TryTake(out item, 5000), "nothing arrived");
			return item;
		}

		public void Dispose()
		{
			this.fiber.Dispose();
		}
	}

	internal static class Wait
	{
		public static void Until(Func<bool> condition, int milliseconds = 10000)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			// The condition is tested before the time check, so a true condition returns at once;
			// otherwise it polls every 20 ms until the limit fails the test.
			while (!condition())
			{
				Assert.True(stopwatch.ElapsedMilliseconds < milliseconds, "timed out");
				Thread.Sleep(20);
			}
		}
	}
}

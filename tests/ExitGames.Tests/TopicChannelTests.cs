/*
 * Tests topic channels in which every factory is given one in-memory transport as both of its
 * transport arguments, so values published through one factory reach the others. Each factory
 * plays a host: Get returns a channel for a topic name, and an Inbox listening on a channel
 * collects what it receives. The last test checks TopicMessage serialization on its own and then
 * feeds raw datagrams to a receiver through the transport.
 */
using System;
using System.Text;
using ExitGames.Messaging.Channels;
using Xunit;

namespace ExitGames.Tests
{
	public class TopicChannelTests
	{
		/// <summary>
		/// Every factory in a test shares this transport, and xUnit creates a new instance per
		/// test, so tests do not share it.
		/// </summary>
		private readonly MemoryTransport transport = new MemoryTransport();
		private readonly StringSerializer serializer = new StringSerializer();

		[Fact]
		public void ValuesPublishedOnOneHostReachTheSubscribersOfTheTopicOnAnother()
		{
			using (var hostA = new TopicChannelFactory<string>(this.serializer, this.transport, this.transport))
			using (var hostB = new TopicChannelFactory<string>(this.serializer, this.transport, this.transport))
			using (var inbox = new Inbox().Listen(hostB.Get("prices")))
			{
				hostA.Get("prices").Publish("42");
				Assert.Equal("42", inbox.Next());
			}
		}

		[Fact]
		public void HostsSkipTheirOwnMessagesAndOtherTopics()
		{
			using (var hostA = new TopicChannelFactory<string>(this.serializer, this.transport, this.transport))
			using (var hostB = new TopicChannelFactory<string>(this.serializer, this.transport, this.transport))
			using (var inboxA = new Inbox().Listen(hostA.Get("prices")))
			using (var inboxB = new Inbox().Listen(hostB.Get("prices")))
			{
				// Host A publishes once on its own prices topic and once on news, and host B
				// publishes on prices. Each inbox must see only the other host's prices message.
				hostA.Get("prices").Publish("own");
				hostA.Get("news").Publish("other topic");
				hostB.Get("prices").Publish("from B");

				// inboxB's first value is own, so news never reached it, and inboxA's first is
				// from B, so A's own message was skipped.
				Assert.Equal("own", inboxB.Next());
				Assert.Equal("from B", inboxA.Next());
				// Publishing once more checks that nothing else, such as other topic, is waiting
				// in inboxB ahead of last.
				hostA.Get("prices").Publish("last");
				Assert.Equal("last", inboxB.Next());
			}
		}

		[Fact]
		public void TopicMessagesRoundTripAndMalformedDatagramsAreRefused()
		{
			var hostId = Guid.NewGuid();
			byte[] datagram = new TopicMessage(hostId, "prices", new byte[] { 1, 2, 3 }).Serialize();

			// The datagram is copied at offset 2 into a buffer 4 bytes longer, so decoding must
			// honor the given offset and length rather than the array bounds.
			var buffer = new byte[datagram.Length + 4];
			Buffer.BlockCopy(datagram, 0, buffer, 2, datagram.Length);
			TopicMessage message;
			Assert.True(TopicMessage.Deserialize(buffer, 2, datagram.Length, out message));
			Assert.Equal(hostId, message.HostId);
			Assert.Equal("prices", message.Topic);
			Assert.Equal(new byte[] { 1, 2, 3 }, message.Data);

			// A 10-byte prefix, a length one byte short, and the whole padded buffer read from 0
			// must all be refused.
			Assert.False(TopicMessage.Deserialize(datagram, 0, 10, out message));
			Assert.False(TopicMessage.Deserialize(datagram, 0, datagram.Length - 1, out message));
			Assert.False(TopicMessage.Deserialize(buffer, 0, buffer.Length, out message));
			// A refused datagram leaves the out message null.
			Assert.Null(message);

			// a receiver logs and drops such a datagram, and goes on with the next
			using (var host = new TopicChannelFactory<string>(this.serializer, this.transport, this.transport))
			using (var inbox = new Inbox().Listen(host.Get("prices")))
			{
				// These bytes are not a topic message, and the valid message delivered after them
				// must still arrive.
				this.transport.Deliver(Encoding.UTF8.GetBytes("garbage"));
				this.transport.Deliver(new TopicMessage(Guid.NewGuid(), "prices", this.serializer.Serialize("ok")).Serialize());
				Assert.Equal("ok", inbox.Next());
			}
		}
	}
}

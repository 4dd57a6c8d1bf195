// Stand-in for MSMQ (System.Messaging), which needs Windows and a queue server: the members that
// ThrottledMessageQueueReader and its callers use, with each queue kept in this process by path.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace System.Messaging
{
	/// <summary>
	/// A queue of this process, shared by every instance with the same path.
	/// </summary>
	public class MessageQueue : Component
	{
		private static readonly Dictionary<string, List<StoredMessage>> queues =
			new Dictionary<string, List<StoredMessage>>(StringComparer.OrdinalIgnoreCase);

		private static long lastSequence;

		// the stored messages, in order; also the lock that guards them and their cursors
		private readonly List<StoredMessage> messages;

		public MessageQueue(string path)
		{
			this.Path = path;
			this.Formatter = new BinaryMessageFormatter();
			lock (queues)
			{
				if (!queues.TryGetValue(path, out this.messages))
				{
					this.messages = new List<StoredMessage>();
					queues.Add(path, this.messages);
				}
			}
		}

		public string Path { get; private set; }

		/// <summary>
		/// Writes the bodies that <see cref="Send"/> stores and reads those of the messages returned;
		/// a <see cref="BinaryMessageFormatter"/> unless set.
		/// </summary>
		public IMessageFormatter Formatter { get; set; }

		public Cursor CreateCursor()
		{
			return new Cursor();
		}

		public void Send(object obj)
		{
			var message = new Message();
			this.Formatter.Write(message, obj);
			lock (this.messages)
			{
				long sequence = ++lastSequence;
				this.messages.Add(new StoredMessage
				{
					Sequence = sequence,
					Id = Guid.NewGuid().ToString("B") + "\\" + sequence,
					Label = string.Empty,
					Body = ((MemoryStream)message.BodyStream).ToArray()
				});
				Monitor.PulseAll(this.messages);
			}
		}

		/// <summary>
		/// Waits up to <paramref name="timeout"/> for a message at the cursor: Current is the
		/// cursor's message, or the one after it once it is gone; Next moves the cursor on.
		/// </summary>
		public Message Peek(TimeSpan timeout, Cursor cursor, PeekAction action)
		{
			return this.Take(timeout, cursor, action, false);
		}

		/// <summary>
		/// Removes and returns the message that a Peek with Current would return.
		/// </summary>
		public Message Receive(TimeSpan timeout, Cursor cursor)
		{
			return this.Take(timeout, cursor, PeekAction.Current, true);
		}

		public Message ReceiveById(string id)
		{
			lock (this.messages)
			{
				StoredMessage stored = this.messages.Find(m => m.Id == id);
				if (stored == null)
				{
					throw new InvalidOperationException("Message requested was not found in the queue specified.");
				}

				this.messages.Remove(stored);
				return this.ToMessage(stored);
			}
		}

		public IAsyncResult BeginPeek(TimeSpan timeout, Cursor cursor, PeekAction action, object state, AsyncCallback callback)
		{
			Task<Message> task = Task.Factory.StartNew(s => this.Peek(timeout, cursor, action), state, TaskCreationOptions.LongRunning);
			if (callback != null)
			{
				task.ContinueWith(t => callback(t));
			}

			return task;
		}

		public Message EndPeek(IAsyncResult asyncResult)
		{
			return ((Task<Message>)asyncResult).GetAwaiter().GetResult();
		}

		private Message Take(TimeSpan timeout, Cursor cursor, PeekAction action, bool remove)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			lock (this.messages)
			{
				while (true)
				{
					bool after = action == PeekAction.Next || cursor.PastPosition;
					StoredMessage stored = this.messages.Find(m => after ? m.Sequence > cursor.Position : m.Sequence >= cursor.Position);
					if (stored != null)
					{
						cursor.Position = stored.Sequence;
						cursor.PastPosition = false;
						if (remove)
						{
							this.messages.Remove(stored);
						}

						return this.ToMessage(stored);
					}

					TimeSpan remaining = timeout - stopwatch.Elapsed;
					if (remaining <= TimeSpan.Zero)
					{
						// a Next that found nothing leaves the cursor behind its message, at the end
						cursor.PastPosition |= action == PeekAction.Next;
						throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
					}

					Monitor.Wait(this.messages, remaining);
				}
			}
		}

		private Message ToMessage(StoredMessage stored)
		{
			return new Message
			{
				Id = stored.Id,
				Label = stored.Label,
				BodyStream = new MemoryStream(stored.Body, false),
				Formatter = this.Formatter
			};
		}

		private sealed class StoredMessage
		{
			public long Sequence;
			public string Id;
			public string Label;
			public byte[] Body;
		}
	}

	/// <summary>
	/// A position in a queue; a new cursor stands before the first message.
	/// </summary>
	public sealed class Cursor : IDisposable
	{
		internal long Position = -1;

		internal bool PastPosition;

		public void Close()
		{
		}

		public void Dispose()
		{
		}
	}

	public enum PeekAction
	{
		Current,
		Next
	}
}

// Stand-in for MSMQ (System.Messaging): a message and the formatters of its body.
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Messaging
{
	public class Message
	{
		public string Id { get; internal set; }

		public string Label { get; internal set; }

		/// <summary>
		/// The body, read from <see cref="BodyStream"/> through the formatter of the queue that
		/// returned the message.
		/// </summary>
		public object Body
		{
			get { return this.Formatter.Read(this); }
		}

		public Stream BodyStream { get; set; }

		public IMessageFormatter Formatter { get; set; }
	}

	public interface IMessageFormatter
	{
		object Read(Message message);

		void Write(Message message, object obj);
	}

	public class BinaryMessageFormatter : IMessageFormatter
	{
		public object Read(Message message)
		{
			message.BodyStream.Position = 0;
			return new BinaryFormatter().Deserialize(message.BodyStream);
		}

		public void Write(Message message, object obj)
		{
			var stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, obj);
			message.BodyStream = stream;
		}
	}

	public enum MessageQueueErrorCode
	{
		IOTimeout,
		MessageAlreadyReceived
	}

	public class MessageQueueException : Exception
	{
		internal MessageQueueException(MessageQueueErrorCode errorCode)
			: base(errorCode.ToString())
		{
			this.MessageQueueErrorCode = errorCode;
		}

		public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
	}
}

using System;
using System.IO;
using System.Text;

namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// A datagram of a topic channel: the sending host's id, the topic and the serialized value.
	/// </summary>
	/// <remarks>
	/// Wire form: 16 bytes host id, topic as a length-prefixed UTF-8 string, data length as Int32,
	/// then the data.
	/// </remarks>
	public sealed class TopicMessage
	{
		public TopicMessage(Guid hostId, string topic, byte[] data)
		{
			this.HostId = hostId;
			this.Topic = topic;
			this.Data = data;
		}

		public Guid HostId { get; private set; }

		public string Topic { get; private set; }

		public byte[] Data { get; private set; }

		/// <summary>
		/// Reads a message; returns false when the bytes are not exactly one message.
		/// </summary>
		public static bool Deserialize(byte[] buffer, int offset, int count, out TopicMessage message)
		{
			message = null;
			try
			{
				using (var stream = new MemoryStream(buffer, offset, count, false))
				using (var reader = new BinaryReader(stream, Encoding.UTF8))
				{
					var hostId = new Guid(reader.ReadBytes(16));
					string topic = reader.ReadString();
					int length = reader.ReadInt32();
					if (length < 0 || length != stream.Length - stream.Position)
					{
						return false;
					}

					message = new TopicMessage(hostId, topic, reader.ReadBytes(length));
					return true;
				}
			}
			catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is FormatException)
			{
				// fewer than 16 bytes for the host id, a truncated topic or length, a malformed topic length
				return false;
			}
		}

		public byte[] Serialize()
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				writer.Write(this.HostId.ToByteArray());
				writer.Write(this.Topic);
				writer.Write(this.Data.Length);
				writer.Write(this.Data);
				writer.Flush();
				return stream.ToArray();
			}
		}
	}
}

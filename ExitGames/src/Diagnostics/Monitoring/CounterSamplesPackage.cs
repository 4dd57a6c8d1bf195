using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using ExitGames.Diagnostics.Counter;

namespace ExitGames.Diagnostics.Monitoring
{
	/// <summary>
	/// The counter samples that one sender sends in one datagram.
	/// </summary>
	/// <remarks>
	/// Wire form, little-endian: sender id as a length-prefixed UTF-8 string, the number of
	/// collections (Int32), then for each its counter name, the number of samples (Int32) and each
	/// sample as timestamp (Int64, <see cref="DateTime.ToBinary"/>) and value (Single).
	/// </remarks>
	public class CounterSamplesPackage
	{
		public CounterSamplesPackage(string senderId, IEnumerable<CounterSampleCollection> counterSamples)
		{
			this.SenderId = senderId;
			this.CounterSamples = counterSamples;
		}

		public string SenderId { get; private set; }

		/// <summary>
		/// Where the datagram came from; set by the receiver.
		/// </summary>
		public EndPoint RemoteEndPoint { get; set; }

		public IEnumerable<CounterSampleCollection> CounterSamples { get; private set; }

		/// <summary>
		/// Reads a package; throws <see cref="IOException"/>, <see cref="FormatException"/> or
		/// <see cref="ArgumentException"/> on malformed bytes.
		/// </summary>
		public static CounterSamplesPackage Deserialize(byte[] buffer, int offset, int count)
		{
			using (var reader = new BinaryReader(new MemoryStream(buffer, offset, count, false), Encoding.UTF8))
			{
				string senderId = reader.ReadString();
				var collections = new List<CounterSampleCollection>();
				for (int i = reader.ReadInt32(); i > 0; i--)
				{
					var samples = new CounterSampleCollection(reader.ReadString());
					for (int j = reader.ReadInt32(); j > 0; j--)
					{
						samples.Add(new CounterSample(DateTime.FromBinary(reader.ReadInt64()), reader.ReadSingle()));
					}

					collections.Add(samples);
				}

				return new CounterSamplesPackage(senderId, collections);
			}
		}

		public byte[] Serialize()
		{
			using (var stream = new MemoryStream())
			using (var writer = new BinaryWriter(stream, Encoding.UTF8))
			{
				writer.Write(this.SenderId ?? string.Empty);
				var collections = new List<CounterSampleCollection>(this.CounterSamples);
				writer.Write(collections.Count);
				foreach (CounterSampleCollection samples in collections)
				{
					writer.Write(samples.CounterName);
					writer.Write(samples.Count);
					foreach (CounterSample sample in samples)
					{
						writer.Write(sample.Timestamp.ToBinary());
						writer.Write(sample.Value);
					}
				}

				writer.Flush();
				return stream.ToArray();
			}
		}
	}
}

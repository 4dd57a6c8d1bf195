/*
 * Holds one counter's samples in order, under the name that CounterSamplesPackage writes ahead of
 * them on the wire.
 */
using System.Collections.Generic;
using ExitGames.Diagnostics.Counter;

namespace ExitGames.Diagnostics.Monitoring
{
	/// <summary>
	/// The samples of one counter.
	/// </summary>
	public class CounterSampleCollection : List<CounterSample>
	{
		public CounterSampleCollection(string counterName)
		{
			this.CounterName = counterName;
		}

		/// <summary>
		/// Must not be null when the package is serialized, since BinaryWriter.Write throws on a
		/// null string.
		/// </summary>
		public string CounterName { get; private set; }
	}
}

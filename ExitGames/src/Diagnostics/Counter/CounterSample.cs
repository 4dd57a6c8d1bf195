using System;

namespace ExitGames.Diagnostics.Counter
{
	/// <summary>
	/// One value of a performance counter and the time it was taken.
	/// </summary>
	[Serializable]
	public struct CounterSample
	{
		public CounterSample(DateTime timestamp, float value)
			: this()
		{
			this.Timestamp = timestamp;
			this.Value = value;
		}

		public DateTime Timestamp { get; private set; }

		public float Value { get; private set; }
	}
}

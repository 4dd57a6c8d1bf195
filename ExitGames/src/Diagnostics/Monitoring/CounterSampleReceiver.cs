using System;
using System.IO;
using ExitGames.Concurrency.Channels;
using ExitGames.Logging;
using ExitGames.Net.Sockets;

namespace ExitGames.Diagnostics.Monitoring
{
	/// <summary>
	/// Reads each datagram of a socket receiver as a <see cref="CounterSamplesPackage"/> and publishes
	/// it on <see cref="Channel"/>; a malformed datagram is logged and dropped.
	/// </summary>
	public class CounterSampleReceiver
	{
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		public CounterSampleReceiver(ISocketReceiver socketReceiver)
		{
			this.Channel = new Channel<CounterSamplesPackage>();
			socketReceiver.Receive += this.OnReceive;
		}

		public Channel<CounterSamplesPackage> Channel { get; private set; }

		private void OnReceive(object sender, SocketReceiveEventArgs e)
		{
			CounterSamplesPackage package;
			try
			{
				package = CounterSamplesPackage.Deserialize(e.Buffer, e.Offset, e.BytesReceived);
			}
			catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException)
			{
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("could not read counter samples from {0}: {1}", e.RemoteEndPoint, ex.Message);
				}

				return;
			}

			package.RemoteEndPoint = e.RemoteEndPoint;
			this.Channel.Publish(package);
		}
	}
}

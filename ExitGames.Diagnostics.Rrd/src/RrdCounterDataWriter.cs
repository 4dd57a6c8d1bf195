/*
 * Writes incoming counter sample packages into per-sender RRD containers below a configured base
 * path. Packages arrive through UpdateData or through channels passed to SubscribeToChannel. Both
 * routes run ProcessCounterData on one PoolFiber, so packages are handled one at a time. Each
 * package is checked against an optional sender filter and then routed to a container that is
 * created on first use for its sender id.
 */
using ExitGames.Concurrency.Channels;
using ExitGames.Concurrency.Fibers;
using ExitGames.Diagnostics.Monitoring;
using ExitGames.Diagnostics.Rrd.Configuration;
using ExitGames.Logging;
using RrdNet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ExitGames.Diagnostics.Rrd
{
	public class RrdCounterDataWriter : IDisposable
	{
		#region Static Fields

		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		#endregion

		#region Fields

		private readonly RrdSettings settings;

		private readonly PoolFiber fiber;

		/// <summary>
		/// Keyed by sender id. Entries are added only on the fiber and never removed, so
		/// GetSenderNames lists every accepted sender since construction.
		/// </summary>
		private readonly Dictionary<string, RrdCounterDataContainer> containers;

		/// <summary>
		/// An empty set means no filtering; lookups use ordinal, case-sensitive string comparison.
		/// </summary>
		private readonly HashSet<string> filter = new HashSet<string>();

		#endregion

		#region Constructors and Destructors
		public RrdCounterDataWriter(RrdSettings settings)
			: this(settings, null)
		{
		}

		public RrdCounterDataWriter(RrdSettings settings, IEnumerable<SenderElement> sender)
		{
			this.settings = settings;
			this.containers = new Dictionary<string, RrdCounterDataContainer>();

			if (sender != null)
			{
				foreach (var senderElement in sender)
				{
					// "(local)" adds this machine's name and also keeps the literal "(local)"
					// entry.
					if (senderElement.Address == "(local)")
						this.filter.Add(Environment.MachineName);

					this.filter.Add(senderElement.Address);
				}
			}

			this.fiber = new PoolFiber();
			this.fiber.Start();
		}

		public HashSet<string> SenderFilter { get { return this.filter; } }
		#endregion

		#region Public Methods and Operators

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void UpdateData(CounterSamplesPackage counterData)
		{
			fiber.Enqueue(() => ProcessCounterData(counterData));
		}

		public IDisposable SubscribeToChannel(Channel<CounterSamplesPackage> channel)
		{
			return channel.Subscribe(fiber, this.ProcessCounterData);
		}

		public string[] GetSenderNames()
		{
			lock (this.containers)
			{
				// Copies the keys under the lock and returns a snapshot that later additions do
				// not change.
				var array = new string[this.containers.Keys.Count];
				this.containers.Keys.CopyTo(array, 0);
				return array;
			}
		}

		#endregion

		#region Methods

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.fiber.Stop();
				this.fiber.Dispose();
			}
		}

		private void ProcessCounterData(CounterSamplesPackage counterData)
		{
			string senderId = counterData.SenderId;

			// Check if this counterData is from a known server. Only those are handled.
			var iep = counterData.RemoteEndPoint as IPEndPoint;
			string address = (iep != null) ? iep.Address.ToString() : counterData.RemoteEndPoint.ToString();

			if (string.IsNullOrEmpty(counterData.SenderId))
			{
				senderId = address;
			}

			if ((this.filter.Count > 0) && (!this.filter.Contains(senderId)) && (!this.filter.Contains(address)))
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("Counter data is filtered: {0} {1}", address, counterData.SenderId);
				}
				return;
			}

			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Processing data from {0} {1}", address, counterData.SenderId);
			}

			RrdCounterDataContainer value;
			// This lookup takes no lock because only the fiber adds entries; the lock below only
			// stops GetSenderNames from copying keys mid-insert.
			if (!this.containers.TryGetValue(senderId, out value))
			{
				// Create container folder
				string senderPath = Path.Combine(this.settings.BasePath, senderId);

				// Rejected senders are not cached, so this check runs again for each of their
				// packages.
				if (!IsInsideBasePath(this.settings.BasePath, senderPath))
				{
					if (log.IsDebugEnabled)
					{
						log.DebugFormat("Counter data is ignored, sender id does not map to a folder below the base path: {0} {1}", address, counterData.SenderId);
					}
					return;
				}

				// Create a new container
				value = new RrdCounterDataContainer(senderPath, this.settings);

				lock (this.containers)
				{
					this.containers.Add(senderId, value);
				}
			}

			value.Update(counterData.CounterSamples);
		}

		private static bool IsInsideBasePath(string basePath, string path)
		{
			// An empty base path means the current directory. The root gets exactly one trailing
			// separator, and the candidate path must be strictly longer than it. With base
			// C:\data, "..\x" (C:\x) and "." (C:\data) are rejected, while "a" (C:\data\a) passes.
			string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
			root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.Length > root.Length && fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		#endregion
	}
}

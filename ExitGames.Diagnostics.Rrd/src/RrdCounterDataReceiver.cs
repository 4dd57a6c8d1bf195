/*
 * Receives counter sample packages on one or more UDP or PGM endpoints and passes them all to a
 * single RrdCounterDataWriter. Every constructor ends in Initialize. Initialize builds the writer
 * first. Then, for each endpoint, it creates a socket receiver wrapped by a CounterSampleReceiver,
 * and the writer subscribes to that wrapper's channel. Nothing is received until Start is called,
 * and Dispose closes the receivers before the writer.
 */
using ExitGames.Concurrency.Fibers;
using ExitGames.Logging;
using ExitGames.Net.Sockets.Pgm;

using System;
using System.Configuration;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

using ExitGames.Diagnostics.Monitoring;
using ExitGames.Diagnostics.Rrd.Configuration;
using ExitGames.Net.Sockets;
using ExitGames.Net.Sockets.Udp;
using RrdNet;

namespace ExitGames.Diagnostics.Rrd
{
	public class RrdCounterDataReceiver : IDisposable
	{
		#region Constructors and Destructors
		public RrdCounterDataReceiver(SocketEndPoint socketEndPoint, RrdSettings rrdSettings)
			: this(new[] { socketEndPoint }, rrdSettings)
		{
		}

		public RrdCounterDataReceiver(IEnumerable<SocketEndPoint> socketEndPoints, RrdSettings rrdSettings)
		{
			this.Initialize(socketEndPoints, rrdSettings);
		}

		[Obsolete("Use SocketEndPoint overload to create a new instance.")]
		public RrdCounterDataReceiver(IPEndPoint endPoint, RrdSettings rrdSettings)
			: this(new[] { endPoint }, rrdSettings)
		{
		}

		[Obsolete("Use SocketEndPoint overload to create a new instance.")]
		public RrdCounterDataReceiver(IEnumerable<IPEndPoint> endPoints, RrdSettings rrdSettings)
		{
			// This legacy IPEndPoint overload maps every endpoint to PGM; UDP can only be chosen
			// through the SocketEndPoint or configuration constructors.
			var socketEndPoints = new List<SocketEndPoint>();
			foreach (IPEndPoint endPoint in endPoints)
			{
				socketEndPoints.Add(new SocketEndPoint(endPoint, PgmSocket.PgmProtocolType));
			}

			this.Initialize(socketEndPoints, rrdSettings);
		}

		public RrdCounterDataReceiver(RrdCounterDataReceiverSection configSection)
		{
			RrdSettings settings;
			// Without an rrdSettings element, default RrdSettings are used.
			if (configSection.RrdSettings != null)
			{
				settings = new RrdSettings(configSection.RrdSettings);
			}
			else
			{
				settings = new RrdSettings();
			}

			var socketEndPoints = new List<SocketEndPoint>();

			foreach (EndPointElement endPointElement in configSection.Endpoints)
			{
				IPEndPoint endPoint;
				if (!endPointElement.TryGetIpEndPoint(out endPoint))
				{
					throw new ConfigurationErrorsException("Invalid endpoint defined at index zero.");
				}

				ProtocolType protocol;
				// Protocol names match case-insensitively, and a missing or empty protocol means
				// UDP. So "Udp", "" and null all give ProtocolType.Udp, while any name other than
				// udp or pgm raises ConfigurationErrorsException.
				if (string.IsNullOrEmpty(endPointElement.Protocol) || endPointElement.Protocol.Equals("udp", StringComparison.InvariantCultureIgnoreCase))
				{
					protocol = ProtocolType.Udp;
				}
				else if (endPointElement.Protocol.Equals("pgm", StringComparison.InvariantCultureIgnoreCase))
				{
					protocol = PgmSocket.PgmProtocolType;
				}
				else
				{
					throw new ConfigurationErrorsException(string.Format("Protocol of type {0} is not supported.", endPointElement.Protocol));
				}

				socketEndPoints.Add(new SocketEndPoint(endPoint, protocol));
			}

			// When there is no senders element the list stays empty, so the writer's filter is
			// empty and packages from every sender are accepted.
			var sender = new List<SenderElement>();
			if (configSection.SenderFilter != null)
			{
				foreach (SenderElement element in configSection.SenderFilter)
				{
					sender.Add(element);
				}
			}

			Initialize(socketEndPoints, settings, sender);
		}

		#endregion

		/// <summary>
		/// Returns the writer's live filter set, so changes made through it affect which later
		/// packages are processed.
		/// </summary>
		public HashSet<string> SenderFilter { get { return this.counterDataWriter.SenderFilter; } }

		#region Public Methods and Operators

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Start()
		{
			foreach (ISocketReceiver socketReceiver in this.socketReceiverList)
			{
				// Start is looked up by name on each receiver's runtime type and invoked with no
				// arguments. A type without a single public Start method makes this lookup return
				// null or throw.
				MethodInfo startReceiveMethod = socketReceiver.GetType().GetMethod("Start");
				startReceiveMethod.Invoke(socketReceiver, null);
			}
		}

		public string[] GetSenderNames()
		{
			return this.counterDataWriter.GetSenderNames();
		}

		#endregion

		#region Methods

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Receivers are disposed before the writer, so the writer's fiber stops only after
				// the sources feeding its channels are closed.
				foreach (ISocketReceiver socketReceiver in this.socketReceiverList)
				{
					socketReceiver.Dispose();
				}

				this.counterDataWriter.Dispose();
			}
		}

		/// <summary>
		/// Sets up the udp server.
		/// </summary>
		/// <param name="endPoints">
		///   The endpoints used for the UDP connections
		/// </param>
		/// <param name="rrdSettings">
		/// The RRD settings.
		/// </param>
		private void Initialize(IEnumerable<SocketEndPoint> endPoints, RrdSettings rrdSettings)
		{
			Initialize(endPoints, rrdSettings, null);
		}

		/// <summary>
		/// Sets up the server.
		/// </summary>
		/// <param name="endPoints">The endpoints used for the UDP connections.</param>
		/// <param name="rrdSettings">The RRD settings.</param>
		/// <param name="sender">The sender.</param>
		private void Initialize(IEnumerable<SocketEndPoint> endPoints, RrdSettings rrdSettings, IEnumerable<SenderElement> sender)
		{
			// The writer is created before any receiver so that each receiver's channel can be
			// subscribed as soon as it exists.
			this.socketReceiverList = new List<ISocketReceiver>();
			this.counterReceiverList = new List<CounterSampleReceiver>();
			this.counterDataWriter = new RrdCounterDataWriter(rrdSettings, sender);

			foreach (SocketEndPoint endpoint in endPoints)
			{
				ISocketReceiver socketReceiver;

				if (endpoint.ProtocolType == ProtocolType.Udp)
				{
					socketReceiver = new UdpReceiver(endpoint.EndPoint);
				}
				else if (endpoint.ProtocolType == PgmSocket.PgmProtocolType)
				{
					socketReceiver = new PgmSocketReceiver(endpoint.EndPoint) { UseHighSpeedIntranet = false };
				}
				else
				{
					// An endpoint whose protocol is neither UDP nor PGM stops initialization with
					// an ArgumentException.
					throw new ArgumentException(string.Format("Protocol of type {0} is not supported.", endpoint.ProtocolType));
				}

				this.socketReceiverList.Add(socketReceiver);

				var counterReceiver = new CounterSampleReceiver(socketReceiver);
				counterReceiverList.Add(counterReceiver);

				// Packages published on this channel are handled by the writer's
				// ProcessCounterData on its fiber.
				this.counterDataWriter.SubscribeToChannel(counterReceiver.Channel);
			}
		}

		#endregion

		#region Fields

		/// <summary>
		/// Socket receivers and their CounterSampleReceiver wrappers are added in pairs, one of
		/// each per endpoint, in endpoint order.
		/// </summary>
		private List<ISocketReceiver> socketReceiverList;

		private List<CounterSampleReceiver> counterReceiverList;

		private RrdCounterDataWriter counterDataWriter;

		#endregion
	}
}

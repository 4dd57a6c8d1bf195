using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using ExitGames.Net.Sockets;
using ExitGames.Diagnostics.Monitoring;
using ExitGames.Diagnostics.Rrd.Configuration;

namespace ExitGames.Diagnostics.Rrd
{
    /// <summary>
    /// Abstract class for receiving counter data.
    /// Register multiple receivers e.g for UDP Multicast and UDP Unicast.
    /// </summary>
    public abstract class RrdCounterDataReceiverBase : IDisposable
    {
        #region Private Fields

        private List<ISocketReceiver> socketReceiverList;
        private List<CounterSampleReceiver> counterReceiverList;
        private RrdCounterDataWriter counterDataWriter;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref = "RrdCounterDataReceiverBase" /> class.
        /// </summary>
        /// <param name="endPoint">Endpoints to listen</param>
        /// <param name="rrdSettings">Configuration for rrd files</param>
        protected RrdCounterDataReceiverBase(IPEndPoint endPoint, RrdSettings rrdSettings)
            : this(new[] { endPoint }, rrdSettings)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "RrdCounterDataReceiverBase" /> class.
        /// </summary>
        /// <param name="endPoints">Endpoints to listen</param>
        /// <param name="rrdSettings">Configuration for rrd files</param>
        protected RrdCounterDataReceiverBase(IEnumerable<IPEndPoint> endPoints, RrdSettings rrdSettings)
        {
            // This runs before a derived constructor body, so CreateReceiver must not rely on
            // state that a derived constructor sets.
            this.Initialize(endPoints, rrdSettings);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref = "RrdCounterDataReceiverBase" /> class.
        /// </summary>
        /// <param name="configSection">The configuration section for the instance</param>
        protected RrdCounterDataReceiverBase(RrdCounterDataReceiverSection configSection)
        {
            RrdSettings settings;
            // When the section has no rrd settings element, the default RrdSettings is used.
            if (configSection.RrdSettings != null)
            {
                settings = new RrdSettings(configSection.RrdSettings);
            }
            else
            {
                settings = new RrdSettings();
            }

            List<IPEndPoint> endPoints = new List<IPEndPoint>();
            IPEndPoint endPoint;
            // An empty endpoint list is allowed and leaves the instance with no receivers.
            foreach (EndPointElement endPointConfigElement in configSection.Endpoints)
            {
                // Any address that is not a literal IP aborts construction; invalid endpoints are
                // never skipped.
                if (!endPointConfigElement.TryGetIpEndPoint(out endPoint))
                {
                    throw new ConfigurationErrorsException("Invalid endpoint defined at index zero.");
                }

                endPoints.Add(endPoint);
            }

            this.Initialize(endPoints, settings);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the sender filter. The default filter can be changed by the application using this instance of 
        /// <see cref = "RrdCounterDataReceiverBase" />.
        /// </summary>
        public HashSet<string> SenderFilter
        {
            get { return this.counterDataWriter.SenderFilter; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Releases all resource used by this instance. Stop receiving counter data and close the file writer.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets all sender names.
        /// </summary>
        /// <returns>Array with all sender names</returns>
        public string[] GetSenderNames()
        {
            return this.counterDataWriter.GetSenderNames();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Creates  a <see cref = "ISocketReceiver" /> from the default endpoint specified in this instance.
        /// </summary>
        /// <param name="endPoint">The endpoint from which the socket should read</param>
        /// <returns>The receiver from which counter data can be read</returns>
        protected abstract ISocketReceiver CreateReceiver(IPEndPoint endPoint);

        /// <summary>
        /// Releases all resource used by this instance. Stop receiving counter data and close the file writer.
        /// </summary>
        /// <param name="disposing">True if objects should be disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Receivers are released before the writer, so the writer closes last, after the
                // sources that feed it.
                foreach (ISocketReceiver receiver in this.socketReceiverList)
                {
                    receiver.Dispose();
                }

                this.counterDataWriter.Dispose();
            }
        }

        #endregion

        #region Private Methods

        private void Initialize(IEnumerable<IPEndPoint> endPoints, RrdSettings rrdSettings)
        {
            // The writer is created before any receiver so it exists when the first channel is
            // subscribed.
            this.socketReceiverList = new List<ISocketReceiver>();
            this.counterReceiverList = new List<CounterSampleReceiver>();
            this.counterDataWriter = new RrdCounterDataWriter(rrdSettings);

            // One socket receiver and one CounterSampleReceiver per endpoint. The single writer
            // subscribes to every channel, so samples from all endpoints reach the same files.
            foreach (IPEndPoint endPoint in endPoints)
            {
                ISocketReceiver socketReceiver = this.CreateReceiver(endPoint);
                this.socketReceiverList.Add(socketReceiver);
                CounterSampleReceiver counterReceiver = new CounterSampleReceiver(socketReceiver);
                this.counterReceiverList.Add(counterReceiver);
                this.counterDataWriter.SubscribeToChannel(counterReceiver.Channel);
            }
        }

        #endregion
    }
}

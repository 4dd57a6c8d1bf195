using System.Collections.Generic;
using System.IO;
using ExitGames.Diagnostics.Monitoring;

namespace ExitGames.Diagnostics.Rrd
{
    /// <summary>
    /// Creates and updates RrdFiles based in CounterSamples.
    /// </summary>
    public class RrdCounterDataContainer
    {
        #region Private Fields

        private readonly RrdSettings rrdSettings;
        private readonly Dictionary<string, RrdCounterDataFile> rrdFiles;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RrdCounterDataContainer"/> class.
        /// </summary>
        /// <param name="path">The path where the rrd file(s) of counter data are stored in.</param>
        /// <param name="rrdSettings">The RRD settings.</param>
        public RrdCounterDataContainer(string path, RrdSettings rrdSettings)
        {
            this.Path = path;
            this.rrdSettings = rrdSettings;
            this.rrdFiles = new Dictionary<string, RrdCounterDataFile>();
            // Creates the storage directory up front so file creation in Update can assume it
            // exists.
            this.Initialize();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the path where the rrd file(s) of counter data are stored in.
        /// </summary>
        public string Path { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the containers rrd files with the specified collection of counter samples.
        /// </summary>
        /// <param name="counterSamples">The collection of counter samples.</param>
        public void Update(IEnumerable<CounterSampleCollection> counterSamples)
        {
            foreach (CounterSampleCollection samples in counterSamples)
            {
                this.Update(samples);
            }
        }

        /// <summary>
        /// Updates the rrd file with the specified counter samples.
        /// </summary>
        /// <param name="counterSamples">The counter samples.</param>
        public void Update(CounterSampleCollection counterSamples)
        {
            RrdCounterDataFile file;
            // Files are opened lazily, one per counter name, and constructing one may create, or
            // rename and recreate, the file on disk. Keys compare case-sensitively, so names that
            // differ only in case get separate entries.
            if (!this.rrdFiles.TryGetValue(counterSamples.CounterName, out file))
            {
                file = new RrdCounterDataFile(this.Path, counterSamples.CounterName, this.rrdSettings);
                this.rrdFiles.Add(counterSamples.CounterName, file);
            }

            file.Update(counterSamples);
        }
        #endregion

        #region Private Methods

        private void Initialize()
        {
            // CreateDirectory also creates missing parent folders.
            if (!Directory.Exists(this.Path))
            {
                Directory.CreateDirectory(this.Path);
            }
        }

        #endregion
    }
}

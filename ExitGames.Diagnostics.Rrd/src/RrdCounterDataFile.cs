/*
 * Keeps one rrd file per counter in step with incoming samples. The constructor derives a file
 * name from the counter name and runs Initialize, which keeps an existing file only if it matches
 * the configured settings and otherwise moves it aside and creates a new one. Update builds one
 * RrdDataSet per batch and hands it to UpdateRrdFile, which retries once through Initialize on an
 * RrdException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ExitGames.Diagnostics.Counter;
using ExitGames.Logging;
using RrdNet;
using RrdNet.Datasource;

namespace ExitGames.Diagnostics.Rrd
{
    /// <summary>
    /// Representation of a rrd file containing counter data for one particular counter
    /// </summary>
    public class RrdCounterDataFile
    {
        #region Static Fields

        private static readonly ILogger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built once; matches any single character the current platform disallows in file names.
        /// </summary>
        private static readonly Regex fileNameRegex = InitializeRegEx();

        #endregion

        #region Private Fields

        private readonly RrdSettings rrdSettings;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RrdCounterDataFile"/> class.
        /// </summary>
        /// <param name="basePath">The base path for the file.</param>
        /// <param name="counterName">The name of the counter data.</param>
        /// <param name="rrdSettings">The RRD settings.</param>
        public RrdCounterDataFile(string basePath, string counterName, RrdSettings rrdSettings)
        {
            this.CounterName = counterName;
            // Invalid characters are removed, not replaced: a counter named "Net/In" maps to
            // "NetIn.rrd" under basePath.
            this.FileName = Path.Combine(basePath, fileNameRegex.Replace(counterName, string.Empty) + ".rrd");
            this.rrdSettings = rrdSettings;

            this.Initialize();
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of this rrd file
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Gets the name of the counter.
        /// </summary>
        public string CounterName { get; private set; }

        /// <summary>
        /// Gets the dateTime of the last update.
        /// </summary>
        public DateTime LastTimestamp { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Updates the rrd file  with the specified values.
        /// </summary>
        /// <param name="values">The values.</param>
        public void Update(IEnumerable<CounterSample> values)
        {
            // One column per configured data source; every sample fills all columns with its
            // single value.
            RrdDataSet dataSet = new RrdDataSet();
            foreach (RrdDataSource rrdSourceDefinition in this.rrdSettings.RrdInfo.DataSources)
            {
                dataSet.AddDataSource(rrdSourceDefinition.Name);
            }

            foreach (CounterSample sample in values)
            {
                DateTime time = sample.Timestamp;
                // Times within 100 ms of the next second are rounded up to it: 10:00:04.950
                // becomes 10:00:05.000, while 10:00:04.900 is left as it is.
                if (time.Millisecond > 900)
                {
                    time = time.AddMilliseconds(1000 - time.Millisecond);
                }

                // LastTimestamp changes only after the whole batch is written, so each sample in
                // this call is compared with the same previous write time; one less than a second
                // later is dropped.
                long lastUpdateTime = RrdTool.ToUnixTime(this.LastTimestamp);
                long sampleTime = RrdTool.ToUnixTime(time);
                if ((sampleTime - lastUpdateTime) >= 1)
                {
                    foreach (RrdDataSource definition in this.rrdSettings.RrdInfo.DataSources)
                    {
                        // COUNTER sources get the value cast to Int32 first, dropping any
                        // fraction: 12.7 is stored as 12.
                        if (definition.DataSourceType == RddDataSourceType.COUNTER)
                        {
                            dataSet.SetValue(definition.Name, time, (decimal)(Int32)sample.Value);
                        }
                        else
                        {
                            dataSet.SetValue(definition.Name, time, (decimal)sample.Value);
                        }
                    }
                }
            }

            this.UpdateRrdFile(dataSet, true);
        }
        #endregion

        #region Private Methods

        private static Regex InitializeRegEx()
        {
            string invalidChars = new string(Path.GetInvalidFileNameChars());
            string reString = "[" + Regex.Escape(invalidChars) + "]";
            return new Regex(reString, RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Only RrdException is caught; other exceptions reach the caller. An empty set returns
        /// inside the try, skipping the final assignment, so LastTimestamp stays unchanged.
        /// </summary>
        private void UpdateRrdFile(RrdDataSet dataSet, bool retryOnFailure)
        {
            try
            {
                if (dataSet.RowCount == 0)
                {
                    return;
                }

                RrdTool.Update(this.FileName, dataSet);
            }
            catch (RrdException e)
            {
                // The first failure rebuilds the file through Initialize, which may rename an
                // incompatible file and create a fresh one, then tries once more with retries off;
                // that nested call sets LastTimestamp, hence the return.
                if (retryOnFailure)
                {
                    this.Initialize();
                    this.UpdateRrdFile(dataSet, false);
                    return;
                }

                // A second failure is only logged; execution falls through and LastTimestamp still
                // moves to the set's newest time.
                if (log.IsErrorEnabled)
                {
                    log.Error(e);
                }
            }

            this.LastTimestamp = dataSet.GetMaxTimeStamp();
        }

        /// <summary>
        /// An existing file whose info matches the settings (empty comparison message) is kept, and
        /// LastTimestamp resumes from its last update.
        /// </summary>
        private void Initialize()
        {
            if (File.Exists(this.FileName))
            {
                RrdInfo info = RrdTool.GetRrdInfo(this.FileName);
                string message = this.rrdSettings.CompareWithRrdInfo(info);
                if (string.IsNullOrEmpty(message))
                {
                    this.LastTimestamp = info.LastUpdate;
                    return;
                }

                // A mismatched file is renamed with the local time appended in yy-MM-dd HH-mm-ss
                // form, using invariant culture, before a new file takes its name.
                string newName = string.Format(
                   CultureInfo.InvariantCulture,
                   "{0}.{1:yy-MM-dd HH-mm-ss}",
                   this.FileName,
                   DateTime.Now);

                File.Move(this.FileName, newName);
            }

            // The new file has no updates yet, so LastTimestamp is reset to DateTime.MinValue.
            this.rrdSettings.CreateRrdFile(this.FileName);
            this.LastTimestamp = DateTime.MinValue;
        }
        #endregion
    }
}

namespace ExitGames.Diagnostics.Rrd
{
    using System;
    using System.IO;
    using System.Globalization;

    using RrdNet;
    using RrdNet.Datasource;
    using RrdNet.Archive;

    /// <summary>
    /// Defines the settings (data sources, archives) to use for creating RRD files.
    /// </summary>
    public class RrdSettings
    {
        public const int SecondsPerHour = 3600;

        public const int SecondsPerDay = 86400;

        public const int MinutesPerDay = 1440;

        public const int MinutesPerWeek = 10080;

        /// <summary>
        /// Initializes a new instance of the <see cref="RrdSettings"/> class with default values.
        /// </summary>
        public RrdSettings()
        {
            this.RrdInfo = new RrdInfo();
            // A step of one second means each archive's steps value counts seconds per
            // consolidated row.
            this.RrdInfo.Step = 1;

            // The heartbeat of 5 means that if no value arrives within 5 seconds, that stretch is
            // stored as unknown.
            this.AddDataSource("DS", RddDataSourceType.Gauge, 5);

            // One row per second for 3600 rows keeps one hour at full resolution.
            this.AddArchive(RrdAggregateFunction.AVERAGE, 1, SecondsPerHour);
            // Each 60-second average kept for 1440 rows covers one day.
            this.AddArchive(RrdAggregateFunction.AVERAGE, 60, MinutesPerDay);
            // Each 300-second average kept for 2016 rows covers 2016 × 5 minutes = 10080 minutes,
            // one week.
            this.AddArchive(RrdAggregateFunction.AVERAGE, 300, 2016);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RrdSettings"/> class from configuration.
        /// </summary>
        /// <param name="configElement">Rrd configuration element in the App.config file.</param>
        public RrdSettings(Configuration.RrdSettingsElement configElement)
        {
            this.RrdInfo = new RrdInfo();
            // The step is fixed here and is not read from configuration, so configured archive
            // steps are always in seconds.
            this.RrdInfo.Step = 1;

            // Turn basePath relative to execution directory if it is not an rooted windows path.
            string basePath = configElement.BasePath;
            if (!Path.IsPathRooted(basePath))
            {
                // A relative base path is resolved against the application's base directory, not
                // against the current working directory.
                basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, basePath);
            }

            this.BasePath = basePath;

            // Sources and archives are added in configuration order; an empty section leaves the
            // file without sources or archives.
            foreach (Configuration.RrdDataSourceElement dataSource in configElement.DataSources)
            {
                this.AddDataSource(dataSource.Name, dataSource.DataSourceType, dataSource.Heartbeat);
            }

            foreach (Configuration.RrdArchiveElement archive in configElement.Archives)
            {
                this.AddArchive(archive.AggregateFunction, archive.Steps, archive.Rows);
            }
        }

        /// <summary>
        /// Gets or sets the base path for the RRD files.
        /// </summary>
        public string BasePath { get; set; }

        /// <summary>
        /// Gets the RrdInfo instance associated with this setting instance.
        /// </summary>
        [CLSCompliant(false)]
        public RrdInfo RrdInfo { get; private set; }

        /// <summary>
        /// Adds a new data source with the given parameters.
        /// </summary>
        /// <param name="name">Name of the data source (limited to 19 chars!).</param>
        /// <param name="dataSourceType">Type of the data source.</param>
        /// <param name="heartbeat">Heartbeat of the data source.</param>
        [CLSCompliant(false)]
        public void AddDataSource(string name, RddDataSourceType dataSourceType, int heartbeat)
        {
            RrdDataSource dataSource = new RrdDataSource(name, dataSourceType, heartbeat);
            this.RrdInfo.DataSources.Add(dataSource);
        }

        /// <summary>
        /// Adds a new archive with the given parameters.
        /// </summary>
        /// <param name="aggregateType">Aggregate function of the archive.</param>
        /// <param name="steps">Steps of the archive.</param>
        /// <param name="rows">Rows of the archive.</param>
        [CLSCompliant(false)]
        public void AddArchive(RrdAggregateFunction aggregateType, int steps, int rows)
        {
            // The fixed 0.5 is the share of unknown samples allowed in one consolidated row before
            // that row itself becomes unknown.
            this.RrdInfo.Archives.Add(new RrdArchive(aggregateType, 0.5f, steps, rows));
        }

        /// <summary>
        /// Creates an RRD file with the current settings.
        /// </summary>
        /// <param name="filePath">The file path of the RRD file to be created.</param>
        public void CreateRrdFile(string filePath)
        {
            // The start time is one minute in the past, so the first update made right after
            // creation falls after the file's start time and is accepted.
            RrdTool.Create(filePath, DateTime.UtcNow.AddMinutes(-1), this.RrdInfo.Step, this.RrdInfo.DataSources, this.RrdInfo.Archives);
        }

        /// <summary>
        /// Compares the given RrdInfo instance to these settings.
        /// </summary>
        /// <param name="rrd">The RrdInfo instance to compare with these settings.</param>
        /// <returns>null if the RrdInfo matches these settings, an error message otherwise.</returns>
        [CLSCompliant(false)]
        public string CompareWithRrdInfo(RrdInfo rrd)
        {
            // Checks run from cheapest to most detailed, and the first mismatch found is returned,
            // so the message names only one difference even when there are several.
            if (rrd.Step != this.RrdInfo.Step)
            {
                return string.Format(CultureInfo.CurrentCulture, "Step does not match: {0} != {1}", rrd.Step, this.RrdInfo.Step);
            }

            if (rrd.DataSources.Count != this.RrdInfo.DataSources.Count)
            {
                return string.Format(CultureInfo.CurrentCulture, "Number of data sources does not match: {0} != {1}", rrd.DataSources.Count, this.RrdInfo.DataSources.Count);
            }

            if (rrd.Archives.Count != this.RrdInfo.Archives.Count)
            {
                return string.Format(CultureInfo.CurrentCulture, "Number of archives does not match: {0} != {1}", rrd.Archives.Count, this.RrdInfo.Archives.Count);
            }

            // Data sources are matched by name, not by position, so a file whose sources are
            // stored in a different order still passes as long as each definition string is equal.
            foreach (RrdDataSource dataSource in this.RrdInfo.DataSources)
            {
                RrdDataSource dataSourceMatch = null;

                for (int i = 0; i < rrd.DataSources.Count; i++)
                {
                    if (dataSource.Name == rrd.DataSources[i].Name)
                    {
                        dataSourceMatch = rrd.DataSources[i];
                        break;
                    }
                }

                if (dataSourceMatch == null)
                {
                    return string.Format(CultureInfo.CurrentCulture, "Data source '{0}' missing", dataSource.Name);
                }

                string dataSourceMatchStr = dataSourceMatch.ToString();
                string dataSourceStr = dataSource.ToString();
                if (dataSourceMatchStr != dataSourceStr)
                {
                    return string.Format(CultureInfo.CurrentCulture, "Data source definition does not match: {0} != {1}", dataSourceMatchStr, dataSourceStr);
                }
            }

            // Archives have no name, so each one must have an identical string form somewhere in
            // the file; because the counts were already checked equal, duplicate archives in these
            // settings can hide a differing archive in the file.
            foreach (RrdArchive archive in this.RrdInfo.Archives)
            {
                string archiveStr = archive.ToString();

                bool found = false;
                for (int i = 0; i < rrd.Archives.Count; i++)
                {
                    if (archiveStr == rrd.Archives[i].ToString())
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    return string.Format(CultureInfo.CurrentCulture, "Archive missing: {0}", archiveStr);
                }
            }

            return null;
        }
    }
}

/*
 * Groups the rrd file settings: an optional base path with no setter, and optional nested
 * "dataSources" and "archives" elements holding data source and archive definitions, each
 * collection keyed by entry name.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdSettingsElement : ConfigurationElement
    {
        [ConfigurationProperty("basePath", IsRequired = false)]
        public string BasePath
        {
            get { return (string)this["basePath"]; }
        }

        [ConfigurationProperty("dataSources", IsDefaultCollection = false, IsRequired = false)]
        public RrdDataSourceElementCollection DataSources
        {
            get { return (RrdDataSourceElementCollection)this["dataSources"]; }
        }

        [ConfigurationProperty("archives", IsDefaultCollection = false, IsRequired = false)]
        public RrdArchiveElementCollection Archives
        {
            get { return (RrdArchiveElementCollection)this["archives"]; }
        }
    }
}

/*
 * Describes one data source entry of the rrd settings: a name that keys it in the data source
 * collection, an RddDataSourceType, and a heartbeat that falls back to 5 when omitted. Name and
 * type are required attributes, so their defaults ("DS", "GAUGE") show up only on instances built
 * in code, not on entries read from a file.
 */
using System;
using System.Configuration;
using RrdNet;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdDataSourceElement: ConfigurationElement
    {
        public RrdDataSourceElement()
        {
        }

        [CLSCompliant(false)]
        public RrdDataSourceElement(string name, RddDataSourceType dataSourceType, int heartbeat)
        {
            this.Name = name;
            this.DataSourceType = dataSourceType;
            this.Heartbeat = heartbeat;
        }

        [ConfigurationProperty("name",IsRequired=true, DefaultValue="DS")]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("type", IsRequired = true, DefaultValue = "GAUGE")]
        [CLSCompliant(false)]
        public RddDataSourceType DataSourceType
        {
            get { return (RddDataSourceType)this["type"]; }
            set { this["type"] = value; }
        }

        [ConfigurationProperty("heartbeat", IsRequired = false, DefaultValue = 5)]
        public int Heartbeat
        {
            get { return (int)this["heartbeat"]; }
            set { this["heartbeat"] = value; }
        }
    }
}

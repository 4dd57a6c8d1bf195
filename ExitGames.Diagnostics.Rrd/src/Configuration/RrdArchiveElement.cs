/*
 * Describes one archive entry of the rrd settings: a name that keys it in the archive collection,
 * an aggregate function parsed into RrdAggregateFunction, and integer steps and rows counts. All
 * four attributes are required, so the "AVERAGE" default does not let a file omit the function
 * attribute.
 */
using System;
using System.Configuration;
using RrdNet;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdArchiveElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("function", IsRequired = true, DefaultValue = "AVERAGE")]
        [CLSCompliant(false)]
        public RrdAggregateFunction AggregateFunction
        {
            get { return (RrdAggregateFunction)this["function"]; }
            set { this["function"] = value; }
        }

        [ConfigurationProperty("steps", IsRequired = true)]
        [IntegerValidator]
        public int Steps
        {
            get { return (int)this["steps"]; }
            set { this["steps"] = value; }
        }

        [ConfigurationProperty("rows", IsRequired = true)]
        [IntegerValidator]
        public int Rows
        {
            get { return (int)this["rows"]; }
            set { this["rows"] = value; }
        }
    }
}

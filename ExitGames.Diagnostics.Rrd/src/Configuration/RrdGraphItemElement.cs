/*
 * Describes one plotted series of a graph: which rrd file, data source and consolidation function
 * to read, optionally which sender, and how to draw it. Only the file name is required; the other
 * attributes fall back to string defaults that the configuration system converts, for example
 * "Blue" into a System.Drawing.Color and "False" into a bool.
 */
using System;
using System.Configuration;
using System.Drawing;
using RrdNet;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphItemElement: ConfigurationElement
    {
        /// <summary>
        /// Drawing style of the series; the type attribute defaults to Line.
        /// </summary>
        public enum RrdGraphItemType
        {
            Line,
            Area,
        }

        /// <summary>
        /// Chosen through the colorMode attribute, which defaults to Default.
        /// </summary>
        public enum ColorMode
        {
            Default,
            Fixed,
            Auto,
            ColorPerSource,
            ColorPerItem,
        }

        public RrdGraphItemElement()
        {
        }

        /// <summary>
        /// Sets only the file and consolidation function; all other properties keep their declared
        /// defaults.
        /// </summary>
        [CLSCompliant(false)]
        public RrdGraphItemElement(string rrdFileName, RrdAggregateFunction consolidationFunction)
        {
            this.RrdFileName = rrdFileName;
            this.ConsolidationFunction = consolidationFunction;
        }

        /// <summary>
        /// Also the item's key in RrdGraphItemElementCollection, so items within one graph are told
        /// apart only by file name, not by data source or function.
        /// </summary>
        [ConfigurationProperty("fileName", IsRequired = true)]
        public string RrdFileName
        {
            get { return (string)this["fileName"]; }
            set { this["fileName"] = value; }
        }

        [ConfigurationProperty("sender", IsRequired = false, DefaultValue = "")]
        public string Sender
        {
            get { return (string)this["sender"]; }
            set { this["sender"] = value; }
        }

        /// <summary>
        /// Defaults to "DS", the same name RrdDataSourceElement uses by default.
        /// </summary>
        [ConfigurationProperty("dataSource", IsRequired = false, DefaultValue = "DS")]
        public string DataSource
        {
            get { return (string)this["dataSource"]; }
            set { this["dataSource"] = value; }
        }

        [ConfigurationProperty("cf", IsRequired = false, DefaultValue = "AVERAGE")]
        [CLSCompliant(false)]
        public RrdAggregateFunction ConsolidationFunction
        {
            get { return (RrdAggregateFunction)this["cf"]; }
            set { this["cf"] = value; }
        }

        [ConfigurationProperty("type", IsRequired = false, DefaultValue = "Line")]
        public RrdGraphItemType Type
        {
            get { return (RrdGraphItemType)this["type"]; }
            set { this["type"] = value; }
        }

        [ConfigurationProperty("color", IsRequired = false, DefaultValue = "Blue")]
        public Color Color
        {
            get { return (Color)this["color"]; }
            set { this["color"] = value; }
        }

        [ConfigurationProperty("colorMode", IsRequired = false, DefaultValue = "Default")]
        public ColorMode ColorType
        {
            get { return (ColorMode)this["colorMode"]; }
            set { this["colorMode"] = value; }
        }

        [ConfigurationProperty("legend", IsRequired = false, DefaultValue = "")]
        public string Legend
        {
            get { return (string)this["legend"]; }
            set { this["legend"] = value; }
        }

        [ConfigurationProperty("stack", IsRequired = false, DefaultValue = "False")]
        public Boolean Stack
        {
            get { return (Boolean)this["stack"]; }
            set { this["stack"] = value; }
        }
    }
}

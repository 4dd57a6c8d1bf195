/*
 * Defines one graph in configuration: the output file name that keys it in
 * RrdGraphElementCollection, display settings, and a required Items collection of the series to
 * plot. String defaults such as "0", "00:30:00" and "True" are converted by the configuration
 * system into the property types. LoadFromFile and SerializeToFile move a single graph to and from
 * its own XML file, outside any configuration section.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphElement : ConfigurationElement
    {
        /// <summary>
        /// Opens an existing file, so a missing one makes File.Open throw, then fills a new element
        /// from its XML; serializeCollectionKey is false so all properties are read, not only the
        /// key.
        /// </summary>
        public static RrdGraphElement LoadFromFile(string fileName)
        {
            using (FileStream stream = File.Open(fileName, FileMode.Open))
            {
                XmlReader reader = XmlReader.Create(stream);
                RrdGraphElement element = new RrdGraphElement();
                element.DeserializeElement(reader, false);
                return element;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. The XmlWriter buffers and is never disposed,
        /// so the Flush after writing the "RrdGraph" element is what puts the output into the
        /// stream before it closes.
        /// </summary>
        public void SerializeToFile(string fileName)
        {
            using (FileStream stream = File.Open(fileName, FileMode.Create))
            {
                XmlWriter writer = XmlWriter.Create(stream);
                this.SerializeToXmlElement(writer, "RrdGraph");
                writer.Flush();
                stream.Close();
            }
        }

        [ConfigurationProperty("fileName", IsRequired = true)]
        public string FileName
        {
            get
            {
                return (string)this["fileName"];
            }
            set
            {
                this["fileName"] = value;
            }
        }

        [ConfigurationProperty("sender", IsRequired = false)]
        public string Sender
        {
            get
            {
                return (string)this["sender"];
            }
            set
            {
                this["sender"] = value;
            }
        }

        /// <summary>
        /// The string default "0" is converted to int 0, so an unset height reads as 0; width below
        /// works the same way.
        /// </summary>
        [ConfigurationProperty("height", IsRequired = false, DefaultValue = "0")]
        public int Height
        {
            get
            {
                return (int)this["height"];
            }
            set
            {
                this["height"] = value;
            }
        }

        [ConfigurationProperty("width", IsRequired = false, DefaultValue = "0")]
        public int Width
        {
            get
            {
                return (int)this["width"];
            }
            set
            {
                this["width"] = value;
            }
        }

        /// <summary>
        /// The default "00:30:00" is parsed into a TimeSpan of 30 minutes.
        /// </summary>
        [ConfigurationProperty("timeSpan", IsRequired = false, DefaultValue = "00:30:00")]
        public TimeSpan TimeSpan
        {
            get
            {
                return (TimeSpan)this["timeSpan"];
            }
            set
            {
                this["timeSpan"] = value;
            }
        }

        [ConfigurationProperty("title", IsRequired = false, DefaultValue = "")]
        public string Title
        {
            get
            {
                return (string)this["title"];
            }
            set
            {
                this["title"] = value;
            }
        }

        /// <summary>
        /// Reads as true when the attribute is absent.
        /// </summary>
        [ConfigurationProperty("sloopMode", IsRequired = false, DefaultValue = "True")]
        public bool SloopMode
        {
            get
            {
                return (bool)this["sloopMode"];
            }
            set
            {
                this["sloopMode"] = value;
            }
        }

        [ConfigurationProperty("lowerLimit", IsRequired = false)]
        public Nullable<Int32> LowerLimit
        {
            get
            {
                return (Nullable<Int32>)this["lowerLimit"];
            }
            set
            {
               this["lowerLimit"] = value;
            }
        }

        [ConfigurationProperty("upperLimit", IsRequired = false)]
        public Nullable<Int32> UpperLimit
        {
            get
            {
                return (Nullable<Int32>)this["upperLimit"];
            }
            set
            {
                this["upperLimit"] = value;
            }
        }


        /// <summary>
        /// A required child element named "Items"; since it is not a default collection its entries
        /// sit inside that element. There is no setter, so series are added through the
        /// collection's Add method.
        /// </summary>
        [ConfigurationProperty("Items", IsDefaultCollection =false, IsRequired = true)]
        public RrdGraphItemElementCollection Items
        {
            get
            {
                return (RrdGraphItemElementCollection)base["Items"];
            }
        }
    }
}

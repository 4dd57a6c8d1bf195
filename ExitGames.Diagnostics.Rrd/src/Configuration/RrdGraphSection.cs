/*
 * Top-level configuration section for graphs: optional DefaultSettings and a required default
 * collection of graph entries. It can be read from and written to a standalone XML file, and
 * TryLoadFromFile wraps the load so that failures come back as a message instead of an exception.
 */
using System;
using System.Configuration;
using System.IO;
using System.Xml;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphSection: ConfigurationSection
    {
        [ConfigurationProperty("DefaultSettings", IsRequired=false)]
        public RrdGraphDefaultSettings DefaultSettings
        {
            get
            {
                return (RrdGraphDefaultSettings)base["DefaultSettings"];
            }
        }

        /// <summary>
        /// As the default collection, graph entries appear directly under the section element
        /// rather than inside a "Graphs" child.
        /// </summary>
        [ConfigurationProperty("Graphs", IsDefaultCollection =true, IsRequired = true)]
        public RrdGraphElementCollection Graphs
        {
            get
            {
                return (RrdGraphElementCollection)base["Graphs"];
            }
        }

        public static RrdGraphSection LoadFromFile(string fileName)
        {
            using (FileStream stream = File.Open(fileName, FileMode.Open))
            {
                XmlReader reader = XmlReader.Create(stream);
                // Skips the XML declaration and whitespace so deserialization starts on the root
                // element.
                reader.MoveToContent();
                RrdGraphSection section = new RrdGraphSection();
                section.DeserializeElement(reader, false);
                stream.Close();

                return section;
            }
        }

        /// <summary>
        /// Catches every exception, such as a missing file or malformed XML, and returns its
        /// Message; section stays null on failure.
        /// </summary>
        public static bool TryLoadFromFile(string fileName, out RrdGraphSection section, out string message)
        {
            section = null;
            message = string.Empty;
            try
            {
                section = LoadFromFile(fileName);
                return true;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }

        public void SerializeToFile(string fileName)
        {
            using (FileStream stream = File.Open(fileName, FileMode.Create))
            {
                StreamWriter writer = new StreamWriter(stream);
                // With no parent element and ConfigurationSaveMode.Full every property is written,
                // defaults included, under a "RrdGraphs" root; the StreamWriter is flushed because
                // it is never disposed.
                writer.Write(this.SerializeSection(null, "RrdGraphs", ConfigurationSaveMode.Full));
                writer.Flush();
                stream.Close();
            }
        }
    }
}

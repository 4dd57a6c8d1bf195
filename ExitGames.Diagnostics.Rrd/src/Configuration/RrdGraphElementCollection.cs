/*
 * Holds graph definitions keyed by FileName; CreateNewElement supplies instances while reading and
 * Add inserts graphs from code through BaseAdd.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphElementCollection : ConfigurationElementCollection
    {
        public void Add(RrdGraphElement element)
        {
            this.BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new RrdGraphElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RrdGraphElement)element).FileName;
        }
    }
}

/*
 * Holds a graph's series entries keyed by RrdFileName; CreateNewElement supplies instances while
 * reading and Add inserts entries from code through BaseAdd.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphItemElementCollection : ConfigurationElementCollection
    {
        public void Add(RrdGraphItemElement element)
        {
            this.BaseAdd(element);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new RrdGraphItemElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RrdGraphItemElement)element).RrdFileName;
        }
    }
}

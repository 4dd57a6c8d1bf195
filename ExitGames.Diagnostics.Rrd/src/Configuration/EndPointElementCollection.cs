/*
 * Holds endpoint entries, building an EndPointElement for each entry read and keying it by its
 * "address:port" text; the int indexer reads by position, not by that key.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class EndPointElementCollection : ConfigurationElementCollection
    {
        public EndPointElement this[int index]
        {
            get
            {
                return (EndPointElement)this.BaseGet(index);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new EndPointElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return element.ToString();
        }
    }
}

/*
 * Holds sender entries, creating a SenderElement for each one read and keying it by its ToString
 * text, the address; the int indexer reads by position.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class SenderElementCollection : ConfigurationElementCollection
    {
        public SenderElement this[int index]
        {
            get
            {
                return (SenderElement)this.BaseGet(index);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new SenderElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return element.ToString();
        }
    }
}

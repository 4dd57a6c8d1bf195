/*
 * Holds the archive entries of the rrd settings, creating RrdArchiveElement instances while
 * reading and keying each by its Name.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdArchiveElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new RrdArchiveElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RrdArchiveElement) element).Name;
        }
    }
}

/*
 * Holds the data source entries of the rrd settings, creating RrdDataSourceElement instances while
 * reading and keying each by its Name.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdDataSourceElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new RrdDataSourceElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((RrdDataSourceElement)element).Name;
        }
    }
}

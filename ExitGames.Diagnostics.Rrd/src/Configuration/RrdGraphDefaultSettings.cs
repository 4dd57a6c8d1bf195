/*
 * Carries optional width and height attributes for the DefaultSettings element of RrdGraphSection;
 * unlike the size attributes of RrdGraphElement, neither declares a default value.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class RrdGraphDefaultSettings : ConfigurationElement
    {
        [ConfigurationProperty("width", IsRequired = false)]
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

        [ConfigurationProperty("height", IsRequired = false)]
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
    }
}

/*
 * Represents one sender entry with a required address; ToString returns that address, which
 * SenderElementCollection uses as the entry's key.
 */
using System;
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class SenderElement : ConfigurationElement
    {
        [ConfigurationProperty("address", IsRequired = true)]
        public String Address
        {
            get { return (string)this["address"]; }
            set { this["address"] = value; }
        }

        public SenderElement()
        {
        }

        public SenderElement(String address)
        {
            this.Address = address;
        }

        public override String ToString()
        {
            return this.Address;
        }
    }
}

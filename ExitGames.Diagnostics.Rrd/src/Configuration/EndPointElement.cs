/*
 * Maps one endpoint entry of a configuration file to typed properties: a required address and
 * port, and an optional protocol that defaults to "udp". Each property reads and writes the
 * ConfigurationElement value store under its attribute name. TryGetIpEndPoint converts the pair
 * into an IPEndPoint, and ToString yields the "address:port" text that serves as the entry's
 * collection key.
 */
using System.Configuration;
using System.Net;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
    public class EndPointElement : ConfigurationElement
    {
        [ConfigurationProperty("address", IsRequired = true)]
        public string Address
        {
            get { return (string)this["address"]; }
            set { this["address"] = value; }
        }

        [ConfigurationProperty("port", IsRequired = true)]
        [IntegerValidator]
        public int Port
        {
            get { return (int)this["port"]; }
            set { this["port"] = value; }
        }

        [ConfigurationProperty("protocol", IsRequired = false, DefaultValue = "udp")]
        public string Protocol
        {
            get { return (string)this["protocol"]; }
            set { this["protocol"] = value; }
        }

        public EndPointElement()
        {
        }

        public EndPointElement(string address, int port)
        {
            this.Address = address;
            this.Port = port;
        }

        /// <summary>
        /// Only literal IP addresses parse, so a host name makes this return false with a null
        /// endpoint.
        /// </summary>
        public bool TryGetIpEndPoint(out IPEndPoint endPoint)
        {
            IPAddress address;
            if (!IPAddress.TryParse(this.Address, out address))
            {
                endPoint = null;
                return false;
            }

            endPoint = new IPEndPoint(address, this.Port);
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", this.Address, this.Port);
        }
    }
}

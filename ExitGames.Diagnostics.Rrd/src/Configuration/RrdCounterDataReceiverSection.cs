/*
 * Binds the receiver's configuration section: a required endpoints collection, plus optional RRD
 * settings and a sender list that the receiver turns into a filter on incoming data.
 */
using System.Configuration;

namespace ExitGames.Diagnostics.Rrd.Configuration
{
	public class RrdCounterDataReceiverSection : ConfigurationSection
	{

		/// <summary>
		/// Because this property is required, loading a section that has no endpoints element fails
		/// in the configuration system.
		/// </summary>
		[ConfigurationProperty("endpoints", IsDefaultCollection = false, IsRequired=true)]
		public EndPointElementCollection Endpoints
		{
			get
			{
				return (EndPointElementCollection)this["endpoints"];
			}
		}

		[ConfigurationProperty("rrdSettings", IsRequired=false)]
		public RrdSettingsElement RrdSettings
		{
			get
			{
				return (RrdSettingsElement)this["rrdSettings"];
			}
		}

		[ConfigurationProperty("senders", IsRequired=false)]
		public SenderElementCollection SenderFilter
		{
			get
			{
				return (SenderElementCollection)this["senders"];
			}
		}
	}
}

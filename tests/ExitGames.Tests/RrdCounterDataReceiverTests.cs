/*
 * Exercises the RRD counter receiver end to end: each test writes its configuration section to a
 * temporary file, sends counter sample packages to a loopback UDP port or straight into a memory
 * transport, and checks the resulting RRD files with rrdtool info and fetch. Sample times start 30
 * whole seconds in the past. Each test instance owns a unique base path and one UDP client, both
 * released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ExitGames.Diagnostics.Counter;
using ExitGames.Diagnostics.Monitoring;
using ExitGames.Diagnostics.Rrd;
using ExitGames.Diagnostics.Rrd.Configuration;
using ExitGames.Net.Sockets;
using RrdNet;
using RrdNet.Archive;
using RrdNet.Datasource;
using Xunit;

namespace ExitGames.Tests
{
	public class RrdCounterDataReceiverTests : IDisposable
	{
		/// <summary>
		/// {0} is the base path; one GAUGE data source with a 5 s heartbeat and one AVERAGE archive
		/// of 600 one-step rows.
		/// </summary>
		private const string Settings =
			@"<rrdSettings basePath=""{0}""><dataSources><add name=""DS"" type=""GAUGE"" heartbeat=""5"" /></dataSources>" +
			@"<archives><add name=""seconds"" function=""AVERAGE"" steps=""1"" rows=""600"" /></archives></rrdSettings>";

		private readonly string basePath = Path.Combine(Path.GetTempPath(), "rrd-test-" + Guid.NewGuid());

		private readonly UdpClient client = new UdpClient();

		// whole seconds, so that rrdtool's rows hold the sent values as they are
		private readonly DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(RrdTool.ToUnixTime(DateTime.UtcNow) - 30);

		/// <summary>
		/// The directory exists only if a test created it, which the compare test never does.
		/// </summary>
		public void Dispose()
		{
			this.client.Close();
			if (Directory.Exists(this.basePath))
			{
				Directory.Delete(this.basePath, true);
			}
		}

		[Fact]
		public void SamplesReceivedOverUdpAreStoredInRrdFiles()
		{
			// The port is free when probed but released before the receiver binds it.
			int port = FreeUdpPort();
			RrdCounterDataReceiverSection section = this.LoadSection(
				string.Format(@"<endpoints><add address=""127.0.0.1"" port=""{0}"" /></endpoints>", port) + string.Format(Settings, this.basePath));

			using (var receiver = new RrdCounterDataReceiver(section))
			{
				receiver.Start();
				// Five samples, 10 to 50, at start plus 0 to 4 seconds.
				this.Send(port, "web1", Samples("Requests/sec", this.start, 10, 20, 30, 40, 50));

				// The test expects one directory per sender and the counter name without its slash
				// as the file name.
				string file = Path.Combine(this.basePath, "web1", "Requestssec.rrd");
				// The file is polled until its last update is the time of the last sample, start +
				// 4.
				Wait.Until(() => File.Exists(file) && this.LastUpdate(file) == this.start.AddSeconds(4));
				Assert.Equal(new[] { "web1" }, receiver.GetSenderNames());
				// Fetch leaves out the second at start itself, so 10 is not read back; the other
				// four rows hold the sent values.
				Assert.Equal(new double[] { 20, 30, 40, 50 }, Fetch(file, this.start, this.start.AddSeconds(4)));
			}
		}

		[Fact]
		public void TheSenderFilterDropsSendersItDoesNotList()
		{
			int port = FreeUdpPort();
			// Only "(local)" and "web1" are listed; the test expects "(local)" to admit the
			// machine name, and web2 and an empty name to be dropped.
			RrdCounterDataReceiverSection section = this.LoadSection(
				string.Format(@"<endpoints><add address=""127.0.0.1"" port=""{0}"" protocol=""UDP"" /></endpoints>", port) +
				string.Format(Settings, this.basePath) +
				@"<senders><add address=""(local)"" /><add address=""web1"" /></senders>");

			using (var receiver = new RrdCounterDataReceiver(section))
			{
				receiver.Start();
				this.Send(port, "web2");
				this.Send(port, string.Empty);
				this.Send(port, Environment.MachineName);
				this.Send(port, "web1");
				// web1 is sent last, so once it is seen the earlier datagrams are taken as
				// handled.
				Wait.Until(() => receiver.GetSenderNames().Contains("web1"));
				Assert.Equal(new HashSet<string> { Environment.MachineName, "web1" }, new HashSet<string>(receiver.GetSenderNames()));

				receiver.SenderFilter.Add("web2");
				this.Send(port, "web2");
				Wait.Until(() => receiver.GetSenderNames().Contains("web2"));

				// With the loopback address listed, the test expects a package with an empty
				// sender name to pass and be named by that address, making four senders.
				receiver.SenderFilter.Add("127.0.0.1");
				this.Send(port, string.Empty);
				Wait.Until(() => receiver.GetSenderNames().Length == 4);
				Assert.Equal(new HashSet<string> { "127.0.0.1", Environment.MachineName, "web1", "web2" }, new HashSet<string>(receiver.GetSenderNames()));
			}
		}

		[Fact]
		public void AConfigWithABadEndpointIsRefused()
		{
			// A host name instead of an address and a tcp protocol are both refused at
			// construction, the second with a message naming tcp; MemoryReceiver shows the base
			// class refuses it too.
			RrdCounterDataReceiverSection hostName = this.LoadSection(@"<endpoints><add address=""localhost"" port=""1"" /></endpoints>");
			RrdCounterDataReceiverSection protocol = this.LoadSection(@"<endpoints><add address=""127.0.0.1"" port=""1"" protocol=""tcp"" /></endpoints>");

			Assert.Throws<ConfigurationErrorsException>(() => new RrdCounterDataReceiver(hostName));
			Assert.Contains("tcp", Assert.Throws<ConfigurationErrorsException>(() => new RrdCounterDataReceiver(protocol)).Message);
			Assert.Throws<ConfigurationErrorsException>(() => new MemoryReceiver(hostName));
		}

		[Fact]
		public void TheBaseReceiverStoresWhatItsSubclassesReceiversDeliver()
		{
			RrdCounterDataReceiverSection section = this.LoadSection(
				@"<endpoints><add address=""127.0.0.1"" port=""1"" /></endpoints>" + string.Format(Settings, this.basePath));
			using (var receiver = new MemoryReceiver(section))
			{
				// Start is not called, so the test relies on the base constructor having called
				// CreateReceiver; Deliver hands the datagram to the transport's handlers at once.
				byte[] datagram = new CounterSamplesPackage("web1", new[] { Samples("Requests", this.start, 1, 2) }).Serialize();
				receiver.Transport.Deliver(datagram);

				string file = Path.Combine(this.basePath, "web1", "Requests.rrd");
				Wait.Until(() => File.Exists(file) && this.LastUpdate(file) == this.start.AddSeconds(1));
				Assert.Equal(new[] { "web1" }, receiver.GetSenderNames());
			}
		}

		[Fact]
		public void AFileWithAnotherLayoutIsRenamedAndCreatedAnew()
		{
			Directory.CreateDirectory(this.basePath);
			// Settings without a section give the default layout, which differs from the single
			// 600-row archive of the section used below.
			var old = new RrdSettings { BasePath = this.basePath };
			old.CreateRrdFile(Path.Combine(this.basePath, "Requests.rrd"));

			var settings = new RrdSettings(this.LoadSection(string.Format(Settings, this.basePath)).RrdSettings);
			var file = new RrdCounterDataFile(this.basePath, "Requests", settings);

			// Opening the file under the new layout leaves exactly one renamed copy besides the
			// file itself, and the new file matches the settings.
			Assert.Single(Directory.GetFiles(this.basePath, "Requests.rrd.*"), f => f != file.FileName);
			Assert.Null(settings.CompareWithRrdInfo(RrdTool.GetRrdInfo(file.FileName)));
		}

		[Fact]
		public void SamplesNotNewerThanTheLastUpdateAreSkipped()
		{
			Directory.CreateDirectory(this.basePath);
			// Default settings: the layout the compare test below builds by hand.
			var settings = new RrdSettings { BasePath = this.basePath };
			var file = new RrdCounterDataFile(this.basePath, "Requests", settings);
			file.Update(Samples("Requests", this.start, 10, 20, 30));

			// the same file opened again goes on from its last update
			file = new RrdCounterDataFile(this.basePath, "Requests", settings);
			Assert.Equal(this.start.AddSeconds(2), file.LastTimestamp);
			// 99 at +1 and +2 are not newer than the last update at +2 and are skipped; 40 and 50
			// at +3 and +4 are stored.
			file.Update(Samples("Requests", this.start.AddSeconds(1), 99, 99, 40, 50));

			Assert.Equal(this.start.AddSeconds(4), file.LastTimestamp);
			Assert.Equal(new double[] { 20, 30, 40, 50 }, Fetch(file.FileName, this.start, this.start.AddSeconds(4)));
		}

		[Fact]
		public void ComparingWithAFileNamesTheFirstDifference()
		{
			var settings = new RrdSettings();
			// Builds an info that matches default settings, applies one change and returns the
			// difference text; null means none.
			Func<Action<RrdInfo>, string> compare = change =>
			{
				var info = new RrdInfo { Step = 1 };
				info.DataSources.Add(new RrdDataSource("DS", RddDataSourceType.Gauge, 5));
				info.Archives.Add(new RrdArchive(RrdAggregateFunction.AVERAGE, 0.5f, 1, 3600));
				info.Archives.Add(new RrdArchive(RrdAggregateFunction.AVERAGE, 0.5f, 60, 1440));
				info.Archives.Add(new RrdArchive(RrdAggregateFunction.AVERAGE, 0.5f, 300, 2016));
				change(info);
				return settings.CompareWithRrdInfo(info);
			};

			Assert.Null(compare(info => { }));
			// Each message puts the file's value first and the settings' value second, as in 60 !=
			// 1.
			Assert.Equal("Step does not match: 60 != 1", compare(info => info.Step = 60));
			Assert.Equal("Number of data sources does not match: 0 != 1", compare(info => info.DataSources.Clear()));
			Assert.Equal("Number of archives does not match: 2 != 3", compare(info => info.Archives.RemoveAt(2)));
			// The counts still agree, so a renamed data source is reported as the expected one
			// missing.
			Assert.Equal("Data source 'DS' missing", compare(info => info.DataSources[0] = new RrdDataSource("X", RddDataSourceType.Gauge, 5)));
			Assert.Equal(
				"Data source definition does not match: DS:DS:COUNTER:5:U:U != DS:DS:GAUGE:5:U:U",
				compare(info => info.DataSources[0] = new RrdDataSource("DS", RddDataSourceType.COUNTER, 5)));
			// With MAX in place of AVERAGE, the 300-step archive of the settings has no match and
			// is named in its create form.
			Assert.Equal("Archive missing: RRA:AVERAGE:0.5:300:2016", compare(info => info.Archives[2] = new RrdArchive(RrdAggregateFunction.MAX, 0.5f, 300, 2016)));
		}

		internal static CounterSampleCollection Samples(string counterName, DateTime start, params float[] values)
		{
			var samples = new CounterSampleCollection(counterName);
			samples.AddRange(values.Select((value, i) => new CounterSample(start.AddSeconds(i), value)));
			return samples;
		}

		/// <summary>
		/// The values that rrdtool holds for the seconds after <paramref name="from"/> up to <paramref name="to"/>.
		/// </summary>
		internal static double[] Fetch(string file, DateTime from, DateTime to)
		{
			// Only output lines holding a colon are read, as "time: value"; the value may be in
			// exponent form, hence NumberStyles.Float.
			var startInfo = new ProcessStartInfo("rrdtool", string.Format("fetch \"{0}\" AVERAGE --start {1} --end {2}", file, RrdTool.ToUnixTime(from), RrdTool.ToUnixTime(to)))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (Process process = Process.Start(startInfo))
			{
				var values = new List<double>();
				foreach (string line in process.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains(":")))
				{
					string[] parts = line.Split(':');
					long time = long.Parse(parts[0]);
					double value;
					// From is exclusive and to inclusive, so start to start + 4 keeps four rows; a
					// value that does not parse becomes NaN.
					if (time > RrdTool.ToUnixTime(from) && time <= RrdTool.ToUnixTime(to))
					{
						values.Add(double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN);
					}
				}

				return values.ToArray();
			}
		}

		private static int FreeUdpPort()
		{
			// Port 0 lets the system pick a free port, read back from the bound socket.
			using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			}
		}

		private DateTime LastUpdate(string file)
		{
			try
			{
				// Returns MinValue while rrdtool cannot read the file yet, so Wait.Until keeps
				// polling instead of failing.
				return RrdTool.GetRrdInfo(file).LastUpdate;
			}
			catch (RrdException)
			{
				return DateTime.MinValue;
			}
		}

		private void Send(int port, string senderId, params CounterSampleCollection[] samples)
		{
			// With no sample collections only the sender name travels, which is all the filter
			// test needs.
			byte[] datagram = new CounterSamplesPackage(senderId, samples).Serialize();
			this.client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
		}

		/// <summary>
		/// Writes the content under a receiver element declared with the section type and opens it
		/// as a mapped configuration; the file goes in the base path so Dispose removes it.
		/// </summary>
		private RrdCounterDataReceiverSection LoadSection(string content)
		{
			Directory.CreateDirectory(this.basePath);
			string file = Path.Combine(this.basePath, Guid.NewGuid() + ".config");
			File.WriteAllText(
				file,
				"<configuration><configSections><section name=\"receiver\" type=\"" + typeof(RrdCounterDataReceiverSection).AssemblyQualifiedName + "\" /></configSections>" +
				"<receiver>" + content + "</receiver></configuration>");
			System.Configuration.Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(
				new ExeConfigurationFileMap { ExeConfigFilename = file },
				ConfigurationUserLevel.None);
			return (RrdCounterDataReceiverSection)configuration.GetSection("receiver");
		}

		/// <summary>
		/// Puts a MemoryTransport in place of the socket; Transport holds the one created last.
		/// </summary>
		private sealed class MemoryReceiver : RrdCounterDataReceiverBase
		{
			public MemoryReceiver(RrdCounterDataReceiverSection section)
				: base(section)
			{
			}

			public MemoryTransport Transport { get; private set; }

			protected override ISocketReceiver CreateReceiver(IPEndPoint endPoint)
			{
				return this.Transport = new MemoryTransport();
			}
		}
	}
}

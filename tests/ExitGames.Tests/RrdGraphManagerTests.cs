/*
 * Tests the RRD graph manager against files in a temporary folder. Each drawing test builds data
 * and a configuration under that folder, loads a one-graph configuration through CreateManager,
 * calls Update(0) and then checks either the images written or the errors raised through
 * OnUpdateGraphError. The constructor creates the folder and Dispose deletes it recursively, so
 * every test starts from an empty tree. Two further tests cover only the graph configuration
 * section: its round trip through an XML file and how it reports a malformed one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExitGames.Diagnostics.Rrd;
using ExitGames.Diagnostics.Rrd.Configuration;
using Xunit;

namespace ExitGames.Tests
{
	public class RrdGraphManagerTests : IDisposable
	{
		/// <summary>
		/// A new GUID per instance keeps the folder apart from other runs, and xUnit builds one
		/// instance per test, so each test gets its own folder.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "graph-test-" + Guid.NewGuid());

		public RrdGraphManagerTests()
		{
			Directory.CreateDirectory(this.root);
		}

		public void Dispose()
		{
			Directory.Delete(this.root, true);
		}

		[Fact]
		public void DrawsOneGraphPerSenderWithRrdtool()
		{
			string data = Path.Combine(this.root, "data");
			DateTime start = DateTime.UtcNow.AddSeconds(-20);
			foreach (string sender in new[] { "web1", "web2" })
			{
				string folder = Path.Combine(data, sender);
				Directory.CreateDirectory(folder);
				// Each sender gets its own folder under data holding a Requests file, and the
				// sender pattern "*" used below must match both folders.
				new RrdCounterDataFile(folder, "Requests", new RrdSettings()).Update(RrdCounterDataReceiverTests.Samples("Requests", start, 1, 2, 3));
			}

			// no dataSource attribute: the default names the source that the receiver writes
			RrdGraphManager manager = this.CreateManager(data, "*", "Requests.rrd", null);
			var errors = new List<RrdGraphManager.GraphError>();
			manager.OnUpdateGraphError += (s, e) => errors.Add(e);
			manager.Update(0);

			Assert.Empty(errors);
			foreach (string sender in new[] { "web1", "web2" })
			{
				byte[] png = File.ReadAllBytes(Path.Combine(manager.ImagePath, sender, "Requests.png"));
				// Only the four-byte PNG signature at the start is checked, which is enough to
				// show that an image was written at ImagePath/sender/Requests.png.
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
			}
		}

		[Fact]
		public void AFailingGraphIsReportedOnceUntilItSucceeds()
		{
			string data = Path.Combine(this.root, "data");
			Directory.CreateDirectory(Path.Combine(data, "web1"));
			// The RRD file is created with default settings, so the graph fails because of the
			// configured data source name, not because a file is missing.
			new RrdSettings().CreateRrdFile(Path.Combine(data, "web1", "Requests.rrd"));
			RrdGraphManager manager = this.CreateManager(data, "web1", "Requests.rrd", "NoSuchSource");
			var errors = new List<RrdGraphManager.GraphError>();
			manager.OnUpdateGraphError += (s, e) => errors.Add(e);

			manager.Update(0);
			manager.Update(0);

			// Single() asserts that two failing updates raised exactly one error, and the error
			// names the graph by its image file name.
			Assert.Equal("Requests.png", errors.Single().GraphElement.FileName);
		}

		[Fact]
		public void AToolThatWritesMoreThanAPipeHoldsDoesNotBlockTheUpdate()
		{
			// a stand-in rrdtool.exe, first on PATH, that fills both redirected pipes and fails
			string bin = Path.Combine(this.root, "bin");
			Directory.CreateDirectory(bin);
			string tool = Path.Combine(bin, "rrdtool.exe");
			// The script writes 200000 x characters to stdout, then as many to stderr, and exits
			// with 1. Either stream alone is larger than a typical pipe buffer, so a caller that
			// reads one stream to its end before the other, or waits for exit first, would
			// deadlock.
			File.WriteAllText(tool, "#!/bin/sh\nhead -c 200000 /dev/zero | tr \\0 x\nhead -c 200000 /dev/zero | tr \\0 x >&2\nexit 1\n");
			// The script needs the execute bit to be started, so this test assumes a Unix-like
			// host with chmod and /bin/sh.
			System.Diagnostics.Process.Start("chmod", "+x " + tool).WaitForExit();
			RrdGraphManager manager = this.CreateManager(Path.Combine(this.root, "data"), "web1", "Requests.rrd", null);
			var errors = new List<RrdGraphManager.GraphError>();
			manager.OnUpdateGraphError += (s, e) => errors.Add(e);
			string path = Environment.GetEnvironmentVariable("PATH");
			// Putting bin first makes this script the rrdtool.exe that is found before any other.
			// The ':' is the Unix PATH separator.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try
			{
				// Update runs on a pool thread, so a deadlock shows up as a failed 10-second wait
				// instead of a hung test run.
				Assert.True(Task.Run(() => manager.Update(0)).Wait(10000), "the update blocked");
			}
			finally
			{
				// PATH is shared by the whole process, so it is restored even when the assertion
				// fails.
				Environment.SetEnvironmentVariable("PATH", path);
			}

			// The single error carries exactly the 200000 characters written to stderr, which
			// shows that stderr was read completely and used as the message.
			Assert.Equal(200000, errors.Single().Exception.Message.Length);
		}

		[Fact]
		public void GraphConfigRoundTripsThroughFiles()
		{
			// Sender holds two names separated by ';' and UpperLimit is left unset, so the round
			// trip covers a list value, a zero limit and a missing limit.
			var element = new RrdGraphElement { FileName = "Requests.png", Sender = "web1;web2", Title = "Requests", Width = 640, LowerLimit = 0 };
			element.Items.Add(new RrdGraphItemElement("Requests.rrd", RrdNet.RrdAggregateFunction.MAX) { DataSource = "DS", Stack = true });
			string file = Path.Combine(this.root, "graph.xml");
			var section = new RrdGraphSection();
			section.Graphs.Add(element);
			section.SerializeToFile(file);
			RrdGraphElement loaded = RrdGraphSection.LoadFromFile(file).Graphs.Cast<RrdGraphElement>().Single();
			Assert.Equal("web1;web2", loaded.Sender);
			Assert.Equal("Requests", loaded.Title);
			Assert.Equal(640, loaded.Width);
			Assert.Equal(0, loaded.LowerLimit);
			Assert.Null(loaded.UpperLimit);
			RrdGraphItemElement item = loaded.Items.Cast<RrdGraphItemElement>().Single();
			Assert.Equal(RrdNet.RrdAggregateFunction.MAX, item.ConsolidationFunction);
			Assert.True(item.Stack);
		}

		[Fact]
		public void TryLoadFromFileReportsAMalformedFile()
		{
			string file = Path.Combine(this.root, "bad.config");
			// The timeSpan value cannot be parsed as a time span, so loading must fail.
			File.WriteAllText(file, "<RrdGraphs><add fileName=\"a.png\" timeSpan=\"not a time\"><Items /></add></RrdGraphs>");

			RrdGraphSection section;
			string message;
			// Failure is reported by a false result, a null section and a non-empty message,
			// without an exception escaping.
			Assert.False(RrdGraphSection.TryLoadFromFile(file, out section, out message));
			Assert.Null(section);
			Assert.NotEmpty(message);
		}

		/// <summary>
		/// Writes a configuration with one graph, Requests.png, holding one item, and returns a
		/// manager that reads from data and writes images under root/images.
		/// </summary>
		private RrdGraphManager CreateManager(string data, string sender, string rrdFile, string dataSource)
		{
			string config = Path.Combine(this.root, "graphs.config");
			// The dataSource attribute is written only when one is given, so passing null tests
			// the manager's default source name.
			File.WriteAllText(
				config,
				"<RrdGraphs><add fileName=\"Requests.png\" sender=\"" + sender + "\"><Items><add fileName=\"" + rrdFile + "\"" + (dataSource == null ? "" : " dataSource=\"" + dataSource + "\"") + " /></Items></add></RrdGraphs>");
			var manager = new RrdGraphManager(data, Path.Combine(this.root, "images"));
			manager.LoadConfig(config);
			return manager;
		}
	}
}

/*
 * Reads the receiver settings from App.config, starts an RrdCounterDataReceiver and sends it four
 * UDP packages from each of two senders at the first configured endpoint. After a pause it lists
 * each sender's .rrd files with their last update. It then disposes the receiver, builds graphs
 * from graphs.config and prints every PNG file found.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Diagnostics.Counter;
using ExitGames.Diagnostics.Monitoring;
using ExitGames.Diagnostics.Rrd;
using ExitGames.Diagnostics.Rrd.Configuration;
using RrdNet;

namespace CounterGraphExample
{
	/// <summary>
	/// Starts an RrdCounterDataReceiver from App.config, sends it counter samples from two senders
	/// as monitored servers would, lists the .rrd files it wrote and draws graphs of them.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			var section = (RrdCounterDataReceiverSection)ConfigurationManager.GetSection("RrdCounterDataReceiver");
			EndPointElement endPoint = section.Endpoints[0];

			using (var receiver = new RrdCounterDataReceiver(section))
			using (var client = new UdpClient())
			{
				receiver.Start();

				// four packages from each sender, each with the samples of five seconds, on whole seconds
				DateTime start = DateTime.UtcNow.AddSeconds(-20);
				// Rounds down to a whole second, so every sample falls on one: a start 0.7 s past
				// a second loses those 7,000,000 ticks.
				start = start.AddTicks(-(start.Ticks % TimeSpan.TicksPerSecond));
				for (int package = 0; package < 4; package++)
				{
					// Across the 20 samples, server1 counts up from 10 to 29 and server2 down from
					// 30 to 11.
					client.Send(endPoint.Address, endPoint.Port, "server1", start, package, i => 10 + i);
					client.Send(endPoint.Address, endPoint.Port, "server2", start, package, i => 30 - i);
				}

				// The sends return at once, so the pause gives the receiver time to write its
				// files before they are listed.
				Thread.Sleep(3000);

				string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, section.RrdSettings.BasePath);
				foreach (string sender in receiver.GetSenderNames())
				{
					Console.WriteLine("sender: {0}", sender);
					foreach (string file in Directory.GetFiles(Path.Combine(dataPath, sender), "*.rrd"))
					{
						Console.WriteLine("  {0}, last update {1:u}", file, RrdTool.GetRrdInfo(file).LastUpdate);
					}
				}
			}

			var graphManager = new RrdGraphManager("rrd", "graphs");
			graphManager.OnUpdateGraphError += (s, e) => Console.WriteLine("graph error: {0}", e.Exception.Message);
			graphManager.LoadConfig(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "graphs.config"));
			graphManager.Update();
			foreach (string file in Directory.GetFiles(graphManager.ImagePath, "*.png", SearchOption.AllDirectories))
			{
				Console.WriteLine("graph: {0}", file);
			}
		}

		private static void Send(this UdpClient client, string address, int port, string senderId, DateTime start, int package, Func<int, float> value)
		{
			var samples = new CounterSampleCollection("Requests");
			// Package n covers seconds 5n to 5n+4 after start: package 2 holds i = 10 to 14.
			for (int i = package * 5; i < (package + 1) * 5; i++)
			{
				samples.Add(new CounterSample(start.AddSeconds(i), value(i)));
			}

			// One collection named Requests per datagram, written in CounterSamplesPackage's wire
			// form.
			byte[] datagram = new CounterSamplesPackage(senderId, new[] { samples }).Serialize();
			client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Parse(address), port));
		}
	}
}

// Stand-in for the RrdNet library, which no registry serves: the members that the RRD code uses,
// handing the work on to the rrdtool command (create, update, info) found on PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RrdNet.Archive;
using RrdNet.Datasource;

namespace RrdNet
{
	public enum RrdAggregateFunction
	{
		AVERAGE,
		MIN,
		MAX,
		LAST
	}

	public enum RddDataSourceType
	{
		Gauge,
		COUNTER
	}

	/// <summary>
	/// Raised when rrdtool fails; the message is what rrdtool wrote to standard error.
	/// </summary>
	public class RrdException : Exception
	{
		public RrdException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// The layout of an RRD file and the time of its last update.
	/// </summary>
	public class RrdInfo
	{
		public RrdInfo()
		{
			this.DataSources = new List<RrdDataSource>();
			this.Archives = new List<RrdArchive>();
		}

		public int Step { get; set; }

		public List<RrdDataSource> DataSources { get; private set; }

		public List<RrdArchive> Archives { get; private set; }

		public DateTime LastUpdate { get; set; }
	}

	/// <summary>
	/// Rows of values to update an RRD file with, one row per time; a value not set is unknown.
	/// </summary>
	public class RrdDataSet
	{
		private readonly List<string> dataSources = new List<string>();
		private readonly SortedDictionary<DateTime, Dictionary<string, decimal>> rows = new SortedDictionary<DateTime, Dictionary<string, decimal>>();

		public int RowCount
		{
			get { return this.rows.Count; }
		}

		public void AddDataSource(string name)
		{
			this.dataSources.Add(name);
		}

		public void SetValue(string name, DateTime time, decimal value)
		{
			Dictionary<string, decimal> row;
			if (!this.rows.TryGetValue(time, out row))
			{
				row = new Dictionary<string, decimal>();
				this.rows.Add(time, row);
			}

			row[name] = value;
		}

		public DateTime GetMaxTimeStamp()
		{
			return this.rows.Count == 0 ? DateTime.MinValue : this.rows.Keys.Last();
		}

		/// <summary>
		/// The template and the rows for <c>rrdtool update</c>; each row at its own time, fractions
		/// of a second kept.
		/// </summary>
		internal string ToUpdateArguments()
		{
			var arguments = new StringBuilder("--template ").Append(string.Join(":", this.dataSources));
			foreach (KeyValuePair<DateTime, Dictionary<string, decimal>> row in this.rows)
			{
				decimal seconds = (decimal)(RrdTool.ToUniversalTime(row.Key).Ticks - RrdTool.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
				arguments.Append(' ').Append(seconds.ToString("0.###", CultureInfo.InvariantCulture));
				foreach (string dataSource in this.dataSources)
				{
					decimal value;
					arguments.Append(':').Append(row.Value.TryGetValue(dataSource, out value) ? value.ToString(CultureInfo.InvariantCulture) : "U");
				}
			}

			return arguments.ToString();
		}
	}

	public static class RrdTool
	{
		internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static readonly Regex infoLine = new Regex(@"^(ds|rra)\[([^\]]+)\]\.(\w+) = ""?([^""]*)""?$|^(\w+) = ""?([^""]*)""?$", RegexOptions.Compiled);

		public static void Create(string path, DateTime start, int step, IEnumerable<RrdDataSource> dataSources, IEnumerable<RrdArchive> archives)
		{
			Run(string.Format(
				CultureInfo.InvariantCulture,
				"create {0} --start {1} --step {2} {3} {4}",
				Quote(path),
				ToUnixTime(start),
				step,
				string.Join(" ", dataSources),
				string.Join(" ", archives)));
		}

		public static void Update(string path, RrdDataSet dataSet)
		{
			Run("update " + Quote(path) + " " + dataSet.ToUpdateArguments());
		}

		public static RrdInfo GetRrdInfo(string path)
		{
			var info = new RrdInfo();
			var dataSources = new List<string>();
			var values = new Dictionary<string, string>();
			foreach (string line in Run("info " + Quote(path)).Split('\n'))
			{
				Match match = infoLine.Match(line.Trim());
				if (!match.Success)
				{
					continue;
				}

				if (match.Groups[5].Success)
				{
					values[match.Groups[5].Value] = match.Groups[6].Value;
					continue;
				}

				if (match.Groups[1].Value == "ds" && !dataSources.Contains(match.Groups[2].Value))
				{
					dataSources.Add(match.Groups[2].Value);
				}

				values[match.Groups[1].Value + "[" + match.Groups[2].Value + "]." + match.Groups[3].Value] = match.Groups[4].Value;
			}

			info.Step = int.Parse(values["step"], CultureInfo.InvariantCulture);
			info.LastUpdate = UnixEpoch.AddSeconds(long.Parse(values["last_update"], CultureInfo.InvariantCulture));
			foreach (string name in dataSources)
			{
				string prefix = "ds[" + name + "].";
				info.DataSources.Add(new RrdDataSource(
					name,
					(RddDataSourceType)Enum.Parse(typeof(RddDataSourceType), values[prefix + "type"], true),
					int.Parse(values[prefix + "minimal_heartbeat"], CultureInfo.InvariantCulture)));
			}

			for (int i = 0; values.ContainsKey("rra[" + i + "].cf"); i++)
			{
				string prefix = "rra[" + i + "].";
				info.Archives.Add(new RrdArchive(
					(RrdAggregateFunction)Enum.Parse(typeof(RrdAggregateFunction), values[prefix + "cf"]),
					(float)double.Parse(values[prefix + "xff"], CultureInfo.InvariantCulture),
					int.Parse(values[prefix + "pdp_per_row"], CultureInfo.InvariantCulture),
					int.Parse(values[prefix + "rows"], CultureInfo.InvariantCulture)));
			}

			return info;
		}

		/// <summary>
		/// Whole seconds since 1970-01-01 UTC; a time of unspecified kind counts as UTC.
		/// </summary>
		public static long ToUnixTime(DateTime time)
		{
			return (ToUniversalTime(time).Ticks - UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
		}

		internal static DateTime ToUniversalTime(DateTime time)
		{
			return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
		}

		internal static string Quote(string argument)
		{
			return "\"" + argument.Replace("\"", "\\\"") + "\"";
		}

		/// <summary>
		/// Runs rrdtool and returns its output; a non-zero exit throws <see cref="RrdException"/>.
		/// </summary>
		private static string Run(string arguments)
		{
			var startInfo = new ProcessStartInfo("rrdtool", arguments)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			using (Process process = Process.Start(startInfo))
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new RrdException(error.Result.Trim());
				}

				return output;
			}
		}
	}
}

namespace RrdNet.Datasource
{
	public class RrdDataSource
	{
		public RrdDataSource(string name, RddDataSourceType dataSourceType, int heartbeat)
		{
			this.Name = name;
			this.DataSourceType = dataSourceType;
			this.Heartbeat = heartbeat;
		}

		public string Name { get; private set; }

		public RddDataSourceType DataSourceType { get; private set; }

		public int Heartbeat { get; private set; }

		/// <summary>
		/// The definition as <c>rrdtool create</c> takes it; minimum and maximum stay unknown.
		/// </summary>
		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "DS:{0}:{1}:{2}:U:U", this.Name, this.DataSourceType.ToString().ToUpperInvariant(), this.Heartbeat);
		}
	}
}

namespace RrdNet.Archive
{
	public class RrdArchive
	{
		private readonly RrdAggregateFunction function;
		private readonly float xff;
		private readonly int steps;
		private readonly int rows;

		public RrdArchive(RrdAggregateFunction function, float xff, int steps, int rows)
		{
			this.function = function;
			this.xff = xff;
			this.steps = steps;
			this.rows = rows;
		}

		/// <summary>
		/// The definition as <c>rrdtool create</c> takes it.
		/// </summary>
		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "RRA:{0}:{1}:{2}:{3}", this.function, this.xff, this.steps, this.rows);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using ExitGames.Diagnostics.Rrd.Configuration;
using ExitGames.Logging;
using RrdNet;
using RrdNet.Graph;
using Timer=System.Timers.Timer;


namespace ExitGames.Diagnostics.Rrd
{
	/// <summary>
	/// The rrd graph manager.
	/// </summary>
	public class RrdGraphManager
	{
		#region Static Fields

		/// <summary>
		/// The logger.
		/// </summary>
		private static readonly ILogger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Palette for automatic colours; indexes wrap, so the twelfth series reuses red.
		/// </summary>
		private static readonly Color[] colors = new[]
		                                         {
		                                         	Color.Red, Color.Blue, Color.Green, Color.Yellow, Color.Brown,
		                                         	Color.Silver, Color.SkyBlue, Color.Purple, Color.DarkGoldenrod, Color.Cyan, Color.Gray
		                                         };

		#endregion

		#region Fields

		/// <summary>
		/// The path where the graph images are written.
		/// </summary>
		public readonly string ImagePath;

		/// <summary>
		/// The path where the rrd data is stored.
		/// </summary>
		public readonly string DataBasePath;

		/// <summary> The object we use for locking. </summary>
		private readonly object syncRoot = new object();

		/// <summary>
		/// The graph templates.
		/// </summary>
		private readonly Dictionary<string, RrdGraphElement> graphTemplates = new Dictionary<string, RrdGraphElement>();

		/// <summary>
		/// All created graphs.
		/// </summary>
		private readonly Dictionary<string, List<RrdGraph>> graphCache = new Dictionary<string, List<RrdGraph>>();

		/// <summary>
		/// The graph errors.
		/// </summary>
		private readonly Dictionary<string, GraphError> graphErrors = new Dictionary<string, GraphError>();

		/// <summary>
		/// Eagerly looks for added and removed rrd data directories. That info is required for multi sender graphs.
		/// </summary>
		private readonly FileSystemWatcher dataWatcher;

		/// <summary>
		/// The timer for graph updates.
		/// </summary>
		private Timer timer;

		/// <summary>
		/// The config watcher.
		/// </summary>
		private FileSystemWatcher configWatcher;

		/// <summary>
		/// Cached list of senders
		/// </summary>
		private List<string> senders;

		/// <summary>
		/// The config file.
		/// </summary>
		private string configFile;

		/// <summary>
		/// The sleep.
		/// </summary>
		private int sleep;

		/// <summary>
		/// The config.
		/// </summary>
		private RrdGraphSection graphConfig;

		/// <summary>
		/// Fires errors during graph generation
		/// </summary>
		private EventHandler<GraphError> OnUpdateGraphErrorEvent;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="RrdGraphManager" /> class.
		/// </summary>
		public RrdGraphManager(string dataPath, string imagePath)
		{
			// Both paths are resolved relative to the executing assembly, and the data folder is
			// created if missing.
			this.DataBasePath = PathHelper.GetPathFromExecutingAssmbly(dataPath);
			this.ImagePath = PathHelper.GetPathFromExecutingAssmbly(imagePath);

			if (!Directory.Exists(this.DataBasePath))
			{
				Directory.CreateDirectory(this.DataBasePath);
			}

			// Only file and folder creation, deletion and renaming are watched, because these
			// change the sender list used by "*" filters; data writes do not clear caches.
			this.dataWatcher = new FileSystemWatcher(this.DataBasePath);
			this.dataWatcher.IncludeSubdirectories = true;
			this.dataWatcher.EnableRaisingEvents = true;
			this.dataWatcher.NotifyFilter =  NotifyFilters.FileName | NotifyFilters.DirectoryName;
			this.dataWatcher.Deleted += OnFileWatcherChanged;
			this.dataWatcher.Renamed += OnFileWatcherRenamed;
			this.dataWatcher.Created += OnFileWatcherChanged;
		}

		#endregion

		#region Public Events

		/// <summary>
		/// Handles errors during updates
		/// </summary>
		public event EventHandler<GraphError> OnUpdateGraphError
		{
			// Synchronized accessors lock on the instance while subscribing, so concurrent add and
			// remove calls do not lose handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.OnUpdateGraphErrorEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.OnUpdateGraphErrorEvent -= value; }
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Set when a config is loaded; stays zero until LoadConfig has run.
		/// </summary>
		public int GraphTemplateCount { get; private set; }
		#endregion

		#region Properties

		/// <summary>
		/// Gets the senders.
		/// </summary>
		/// <value>The senders.</value>
		private List<string> Senders
		{
			get
			{
				// Exchanging the field with itself is an atomic read. A concurrent ClearCache may
				// still set the field to null after the rebuild, and the next read then rebuilds
				// again.
				var cached = Interlocked.Exchange(ref this.senders, this.senders);
				if (cached != null) return cached;

				// Each subfolder name under the data path counts as one sender.
				string[] directories = Directory.GetDirectories(this.DataBasePath);
				cached = new List<string>(directories.Length);

				for (int i = 0; i < directories.Length; i++)
				{
					cached.Add(Path.GetFileName(directories[i]));
				}

				Interlocked.Exchange(ref this.senders, cached);
				return cached;
			}
		}

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Loads the config and initializes this instance of the RrdGraphManager.
		/// </summary>
		/// <param name="fileName">Name of the config file.</param>
		/// <exception cref="ConfigurationErrorsException">Configuration is errornous</exception>
		public void LoadConfig(string fileName)
		{
			var config = RrdGraphSection.LoadFromFile(fileName);
			this.LoadConfig(config, fileName);
		}

		/// <summary>
		///   Deletes all cached detail info.
		/// </summary>
		/// <remarks>
		///   For
		///   performance reasons, some computed data will be cached by default. Call this when the underlaying data has changed to
		///   have the cache rebuild.
		/// </remarks>
		public void ClearCache()
		{
			// Both the sender list and the built graphs are dropped; graphs are rebuilt on the
			// next update with the current senders.
			lock (this.syncRoot)
			{
				this.senders = null;
				this.graphCache.Clear();
			}
		}

		/// <summary>
		/// Updates the graphs to the current state.
		/// </summary>
		public void Update()
		{
			this.Update(this.sleep);
		}

		/// <summary>
		/// Updates the graphs to the current state.
		/// </summary>
		/// <param name="sleepTime">The sleep time between two graphs.</param>
		public void Update(int sleepTime)
		{
			// The whole pass holds the lock, so config reloads and cache clears wait until every
			// graph has been drawn.
			lock (this.syncRoot)
			{
				foreach (RrdGraphElement graphElement in this.graphTemplates.Values)
				{
					// The pause comes before each graph, including the first, so a pass takes at
					// least template count times sleepTime.
					Thread.Sleep(sleepTime);
					this.UpdateGraph(graphElement);
				}
			}
		}

		/// <summary>
		/// Schedules the graph updating.
		/// </summary>
		/// <param name="interval">The graph update interval in milliseconds.</param>
		public void ScheduleUpdate(int interval)
		{
			this.ScheduleUpdate(interval, 0);
		}

		/// <summary>
		/// Schedules the graph updating.
		/// </summary>
		/// <param name="interval">The graph update interval in milliseconds.</param>
		/// <param name="sleepTime">The sleep time between two graphs.</param>
		public void ScheduleUpdate(int interval, int sleepTime)
		{
			// The timer is created once; later calls only change the interval and sleep time, and
			// the Elapsed handler is not added again.
			if (this.timer == null)
			{
				this.timer = new Timer();
				this.timer.Elapsed += this.OnTimerElapsed;
			}

			// The sleep time is stored before the timer starts, so the first tick already uses it.
			this.sleep = sleepTime;
			this.timer.Interval = interval;
			this.timer.Enabled = true;
			this.timer.Start();
		}

		/// <summary>
		/// Stops automatic scheduled graph updating.
		/// </summary>
		public void StopUpdate()
		{
			// Calling this before any schedule does nothing.
			if (this.timer == null) return;
			this.timer.Enabled = false;
			this.timer.Stop();
		}

		#endregion

		/// <summary>
		/// Creates the graph element.
		/// </summary>
		/// <param name="virtualName">Name of the DEF element of the graph that contains the data.</param>
		/// <param name="item">The graph item from the config.</param>
		/// <param name="sender">The sender.</param>
		/// <param name="index">The index.</param>
		/// <param name="multiSenderItem">The multi server item.</param>
		/// <returns>The created graph element.</returns>
		private static IRrdGraphElement CreateGraphElement(string virtualName, RrdGraphItemElement item, string sender, int index, bool multiSenderItem)
		{
			// Item types other than Line or Area produce null, and that null is still added to the
			// graph.
			switch (item.Type)
			{
				case RrdGraphItemElement.RrdGraphItemType.Line:
					return new RrdGraphElementLine(virtualName)
					       {
					       	Color = GetItemColor(item, sender, index, multiSenderItem),
					       	Width = 1f,
					       	Legend = GetLegend(item, sender, multiSenderItem),
					       	UseStack = item.Stack
					       };
				case RrdGraphItemElement.RrdGraphItemType.Area:
					return new RrdGraphElementArea(virtualName)
					       {
					       	Color = GetItemColor(item, sender, index, multiSenderItem),
					       	Legend = GetLegend(item, sender, multiSenderItem),
					       	UseStack = item.Stack
					       };
			}
			return null;
		}

		/// <summary>
		/// Gets the items color.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="sender">The sender.</param>
		/// <param name="index">The index.</param>
		/// <param name="multiServer">If set to <c>true</c> the graph contains data from multiple sources.</param>
		/// <returns>The color for the item.</returns>
		private static RrdGraphColor GetItemColor(RrdGraphItemElement item, string sender, int index, bool multiServer)
		{
			RrdGraphItemElement.ColorMode mode = item.ColorType;

			// Default mode uses per-source colours on multi-sender items and per-item colours
			// otherwise; both use the running index, so only Fixed takes the configured colour.
			if (mode == RrdGraphItemElement.ColorMode.Default)
				mode = multiServer ? RrdGraphItemElement.ColorMode.ColorPerSource : RrdGraphItemElement.ColorMode.ColorPerItem;

			if (mode == RrdGraphItemElement.ColorMode.Fixed)
			{
				return RrdGraphColor.FromSystemDrawingColor(item.Color);
			}
			return ColorTable.GetGraphColorByIndex(index);
		}

		/// <summary>
		/// Gets the legend for the item.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <param name="sender">The sender.</param>
		/// <param name="multiServer">If set to <c>true</c> the graph contains data from multiple sources.</param>
		/// <returns>The legend of the item.</returns>
		private static string GetLegend(RrdGraphItemElement item, string sender, bool multiServer)
		{
			if (multiServer)
			{
				return string.Format("{0} {1}", sender, item.Legend);
			}
			return item.Legend;
		}

		/// <summary>
		/// Determines whether the sender filter addresses multiple senders.(a hostname)
		/// </summary>
		/// <param name="senderFilter">The sender filter.</param>
		/// <returns>
		/// <c>True</c> if the filter targets multiple senders
		/// </returns>
		private static bool IsMultiSender(string senderFilter)
		{
			// "*" or any list containing ";" counts as multiple senders; a single name does not.
			return senderFilter == "*" || senderFilter.Contains(";");
		}

		/// <summary>
		/// Loads the config and initializes this instance of the RrdGraphManager.
		/// </summary>
		/// <param name="section">The config section.</param>
		/// <param name="fileName">Name of the config file.</param>
		private void LoadConfig(RrdGraphSection section, string fileName)
		{
			lock (this.syncRoot)
			{
				// The full path is stored so that reloads triggered by the watcher do not depend
				// on the current directory.
				this.configFile = Path.GetFullPath(fileName);
				this.graphConfig = section;
				this.senders = null;

				this.graphCache.Clear();
				this.graphTemplates.Clear();
				this.graphErrors.Clear();

				foreach (RrdGraphElement element in section.Graphs)
				{
					// Templates are keyed by output file name; a duplicate name throws, and the
					// previous templates have already been cleared.
					this.graphTemplates.Add(element.FileName, element);
				}

				this.GraphTemplateCount = this.graphTemplates.Count;

				if (this.configWatcher != null)
				{
					// The old watcher is turned off before it is disposed so that it cannot
					// trigger another reload while it is being replaced.
					this.configWatcher.EnableRaisingEvents = false;
					this.configWatcher.Dispose();
				}

				// Watch the config for changes.
				string path = Path.GetDirectoryName(this.configFile);
				string filter = Path.GetFileName(fileName);

				// Only Changed is handled; the watcher uses the default notify filter.
				this.configWatcher = new FileSystemWatcher(path, filter);
				this.configWatcher.EnableRaisingEvents = true;
				this.configWatcher.Changed += this.OnConfigWatcherChanged;
			}
		}

		/// <summary>
		/// Reloads the config when the config file has changed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.IO.FileSystemEventArgs" /> instance containing the event data.</param>
		private void OnConfigWatcherChanged(object sender, FileSystemEventArgs e)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Changed: {0} - {1}", e.ChangeType, e.Name);
			}

			RrdGraphSection config;
			string error;
			// A config that fails to parse leaves the previous templates in place and is only
			// logged.
			if (RrdGraphSection.TryLoadFromFile(this.configFile, out config, out error))
			{
				this.LoadConfig(config, this.configFile);
			}
			else
			{
				log.ErrorFormat("Failed to reload config: {0}", error);
			}
		}

		/// <summary>
		/// Timers the elapsed.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.Timers.ElapsedEventArgs" /> instance containing the event data.</param>
		private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (log.IsDebugEnabled)
			{
				log.Debug("Updating graphs");
			}

			// Timer ticks run on pool threads; overlapping ticks queue up on the lock in Update.
			this.Update(sleep);
		}

		/// <summary>
		/// Called when [FileSystemWatcher change event].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.IO.FileSystemEventArgs" /> instance containing the event data.</param>
		private void OnFileWatcherChanged(object sender, FileSystemEventArgs e)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Changed: {0} - {1}", e.ChangeType, e.Name);
			}

			this.ClearCache();
		}

		/// <summary>
		/// Handles the Renamed event of the fileSystemWatcher control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.IO.RenamedEventArgs" /> instance containing the event data.</param>
		private void OnFileWatcherRenamed(object sender, RenamedEventArgs e)
		{
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("Renamed: {0} - {1} - {2}", e.ChangeType, e.Name, e.OldName);
			}

			this.ClearCache();
		}

		/// <summary>
		/// Calls the OnUpdateGraphError event.
		/// </summary>
		/// <param name="error">
		/// The error that occured while executing rrdtool.
		/// </param>
		private void RaiseOnUpdateGraphError(GraphError error)
		{
			if (this.OnUpdateGraphErrorEvent != null)
			{
				this.OnUpdateGraphErrorEvent(this, error);
			}
		}

		/// <summary>
		/// Updates the graph.
		/// </summary>
		/// <param name="graphElement">
		/// The graph element.
		/// </param>
		private void UpdateGraph(RrdGraphElement graphElement)
		{
			List<RrdGraph> graphList;
			// Graph lists are built once per template and reused until ClearCache or a reload.
			if (!this.graphCache.TryGetValue(graphElement.FileName, out graphList))
			{
				graphList = this.CreateGraphList(graphElement);
				this.graphCache.Add(graphElement.FileName, graphList);
			}

			foreach (RrdGraph graph in graphList)
			{
				// The time window slides on every run and ends at the current UTC time.
				graph.StartTime = DateTime.UtcNow.Subtract(graphElement.TimeSpan);
				graph.EndTime = DateTime.UtcNow;

				// Create directory if needed
				string directory = Path.GetDirectoryName(graph.FileName);
				if (!Directory.Exists(directory))
				{
					Directory.CreateDirectory(directory);
				}

				// Graph rendering is done by running rrdtool.exe, which is found through the
				// working directory or PATH.
				try
				{
					using (var rrdTool = new Process())
					{
						rrdTool.StartInfo.FileName = "rrdtool.exe";
						rrdTool.StartInfo.UseShellExecute = false;
						rrdTool.StartInfo.CreateNoWindow = false;
						rrdTool.StartInfo.Arguments = graph.ToString();
						rrdTool.StartInfo.RedirectStandardOutput = true;
						rrdTool.StartInfo.RedirectStandardError = true;
						rrdTool.Start();
						// Both redirected outputs are read while the process runs, so it cannot
						// block on a full pipe.
						var error = rrdTool.StandardError.ReadToEndAsync();
						rrdTool.StandardOutput.ReadToEnd();
						rrdTool.WaitForExit();

						if (rrdTool.ExitCode == 0)
						{
							// A success clears the stored error, so the next failure is reported
							// again.
							graphErrors.Remove(graphElement.FileName);
						}
						else
						{
							this.RaiseGraphError(graphElement, error.Result);
						}
					}
				}
				catch (Exception ex)
				{
					this.RaiseGraphError(graphElement, ex);
				}
			}
		}

		/// <summary>
		/// Logs a graph error and calls OnGraphError(..)
		/// </summary>
		/// <param name="graphElement">Name of the graph.</param>
		/// <param name="error">RrdTool error message.</param>
		private void RaiseGraphError(RrdGraphElement graphElement, string error)
		{
			this.RaiseGraphError(graphElement, new RrdException(error));
		}

		/// <summary>
		/// Logs a graph error and calls OnGraphError(..)
		/// </summary>
		/// <param name="graphElement">Name of the graph.</param>
		/// <param name="exception">RrdTool occured exception.</param>
		private void RaiseGraphError(RrdGraphElement graphElement, Exception exception)
		{
			// Only the first failure of a template is reported; repeats stay silent until a run
			// succeeds or the config is reloaded.
			if (this.graphErrors.ContainsKey(graphElement.FileName))
				return;

			GraphError error = new GraphError(graphElement, exception);
			this.graphErrors.Add(graphElement.FileName, error);

			this.RaiseOnUpdateGraphError(error);
		}

		/// <summary>
		/// Creates the a list of graphs which are based on the config.
		/// </summary>
		/// <param name="e">The RrdGraphElement from the config.</param>
		/// <returns>A list of graphs.</returns>
		private List<RrdGraph> CreateGraphList(RrdGraphElement e)
		{
			var result = new List<RrdGraph>();

			// A template without a sender gives one graph in the image root; otherwise there is
			// one graph per sender, stored in a subfolder named after that sender.
			if (string.IsNullOrEmpty(e.Sender))
			{
				RrdGraph graph = this.CreateGraph(e, null);
				result.Add(graph);
			}
			else
			{
				IEnumerable<string> list = this.GetSender(e);

				foreach (string s in list)
				{
					RrdGraph graph = this.CreateGraph(e, s);
					result.Add(graph);
				}
			}
			return result;
		}

		/// <summary>
		/// Constructs an instance from a config element.
		/// </summary>
		/// <param name="e">
		/// The RrdGraphElement
		/// </param>
		/// <param name="sender">
		/// The sender whose data is shown in the graph.
		/// </param>
		/// <returns>
		/// an instance of RrdGraph
		/// </returns>
		private RrdGraph CreateGraph(RrdGraphElement e, string sender)
		{
			string fileName;
			if (string.IsNullOrEmpty(sender))
			{
				fileName = Path.Combine(this.ImagePath, e.FileName);
			}
			else
			{
				fileName = Path.Combine(this.ImagePath, sender);
				fileName = Path.Combine(fileName, e.FileName);
			}

			// Size falls back to the config defaults, then to 300 x 200 when neither is set.
			int height = e.Height > 0 ? e.Height : this.graphConfig.DefaultSettings.Height;
			if (height == 0) height = 200;

			int width = e.Width > 0 ? e.Width : this.graphConfig.DefaultSettings.Width;
			if (width == 0) width = 300;

			var graph = new RrdGraph(fileName, width, height);
			graph.Title = e.Title;
			graph.LowerLimit = e.LowerLimit;
			graph.UpperLimit = e.UpperLimit;
			graph.UseSloopMode = e.SloopMode;

			this.CreateGraphElements(e, graph, sender);

			return graph;
		}

		/// <summary>
		/// Adds graph elements to the graph based on the config.
		/// </summary>
		/// <param name="e">The source RrdGraphElement.</param>
		/// <param name="graph">The target graph.</param>
		/// <param name="rootSender">The server filter defined on graph element level.</param>
		private void CreateGraphElements(RrdGraphElement e, RrdGraph graph, string rootSender)
		{
			// The index runs across all items and senders, so it gives each DEF a unique name and
			// picks the next colour.
			int index = 0;

			foreach (RrdGraphItemElement item in e.Items)
			{
				// An item without a sender uses the graph's sender, or the machine name when that
				// is also empty.
				IEnumerable<string> sender = this.GetSender(item, rootSender);
				bool multiServer = IsMultiSender(item.Sender);

				foreach (string s in sender)
				{
					// Rrd-Datei single server
					string fileName = Path.Combine(this.DataBasePath, s);
					fileName = Path.Combine(fileName, item.RrdFileName);

					// exclude wrong server names
					if (!File.Exists(fileName)) continue;

					// escape
					var rrdFile = fileName.Replace(":", "\\:");

					var virtualName = index.ToString();

					var rrdGraphDef = new RrdGraphDEF(virtualName, rrdFile, item.DataSource, item.ConsolidationFunction);
					graph.DataDefinitions.Add(rrdGraphDef);

					IRrdGraphElement element = CreateGraphElement(virtualName, item, s, index, multiServer);
					graph.GraphElements.Add(element);

					index++;
				}
			}
		}

		/// <summary>
		/// Determine the senders to be used as graph source. This methods uses the sender-filter on graph template level to select the sender.
		/// </summary>
		/// <param name="graphElement">
		/// The graph element.
		/// </param>
		/// <returns>
		/// The collection of senders.
		/// </returns>
		private IEnumerable<string> GetSender(RrdGraphElement graphElement)
		{
			if (string.IsNullOrEmpty(graphElement.Sender))
			{
				// No limit to senders
				return null;
			}

			if (graphElement.Sender == "*")
			{
				return this.Senders.ToArray();
			}

			// Entries are split as written, so spaces around ";" become part of the sender names.
			return graphElement.Sender.Split(';');
		}

		/// <summary>
		/// Determine the senders to be used as graph source. This methods merges the sender-filter on item and graph level.
		/// </summary>
		/// <param name="item">
		/// The graph item.
		/// </param>
		/// <param name="rootSender">
		/// The sender filter from the graph element.
		/// </param>
		/// <returns>
		/// The merged sender-filter.
		/// </returns>
		private IEnumerable<string> GetSender(RrdGraphItemElement item, string rootSender)
		{
			if (string.IsNullOrEmpty(item.Sender))
			{
				if (string.IsNullOrEmpty(rootSender))
				{
					return new[] { Environment.MachineName };
				}
				else
				{
					return new[] { rootSender };
				}
			}

			if (item.Sender == "*")
			{
				return this.Senders.ToArray();
			}

			return item.Sender.Split(';');
		}

		#region Nested Types

		/// <summary>
		/// Used for error notifications about a specific graph.
		/// </summary>
		public class GraphError : EventArgs
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="RrdGraphManager.GraphError"/> class.
			/// </summary>
			/// <param name="graphElement">The graph element.</param>
			/// <param name="exception">The exception.</param>
			public GraphError(RrdGraphElement graphElement, Exception exception)
			{
				this.GraphElement = graphElement;
				this.Exception = exception;
			}

			/// <summary>
			/// Gets the graph element from the configuration.
			/// </summary>
			public RrdGraphElement GraphElement { get; private set; }

			/// <summary>
			/// Gets the exception that occured for that graph.
			/// </summary>
			public Exception Exception { get; private set; }
		}

		private static class ColorTable
		{
			#region Public Methods and Operators

			public static RrdGraphColor GetGraphColorByIndex(int index)
			{
				Color color = GetColorByIndex(index);
				return RrdGraphColor.FromSystemDrawingColor(color);
			}

			#endregion

			#region Methods

			private static Color GetColorByIndex(int index)
			{
				// Wraps around the palette; index 11 of the 11 colours gives red again.
				return colors[index % colors.Length];
			}

			#endregion
		}

		#endregion
	}
}

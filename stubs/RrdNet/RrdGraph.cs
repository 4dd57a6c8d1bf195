// Stand-in for the RrdNet library, which no registry serves: the graph definition that
// RrdGraphManager builds, written out as the arguments of `rrdtool graph`.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace RrdNet.Graph
{
	public class RrdGraph
	{
		private readonly int width;
		private readonly int height;

		public RrdGraph(string fileName, int width, int height)
		{
			this.FileName = fileName;
			this.width = width;
			this.height = height;
			this.DataDefinitions = new List<RrdGraphDEF>();
			this.GraphElements = new List<IRrdGraphElement>();
		}

		public string FileName { get; private set; }

		public string Title { get; set; }

		public int? LowerLimit { get; set; }

		public int? UpperLimit { get; set; }

		public bool UseSloopMode { get; set; }

		public DateTime StartTime { get; set; }

		public DateTime EndTime { get; set; }

		public List<RrdGraphDEF> DataDefinitions { get; private set; }

		public List<IRrdGraphElement> GraphElements { get; private set; }

		/// <summary>
		/// The argument line of <c>rrdtool graph</c> that draws this graph into <see cref="FileName"/>.
		/// </summary>
		public override string ToString()
		{
			var arguments = new StringBuilder("graph ").Append(RrdTool.Quote(this.FileName));
			arguments.AppendFormat(
				CultureInfo.InvariantCulture,
				" --start {0} --end {1} --width {2} --height {3}",
				RrdTool.ToUnixTime(this.StartTime),
				RrdTool.ToUnixTime(this.EndTime),
				this.width,
				this.height);
			if (!string.IsNullOrEmpty(this.Title))
			{
				arguments.Append(" --title ").Append(RrdTool.Quote(this.Title));
			}

			if (this.LowerLimit.HasValue)
			{
				arguments.Append(" --lower-limit ").Append(this.LowerLimit.Value.ToString(CultureInfo.InvariantCulture));
			}

			if (this.UpperLimit.HasValue)
			{
				arguments.Append(" --upper-limit ").Append(this.UpperLimit.Value.ToString(CultureInfo.InvariantCulture));
			}

			if (this.UseSloopMode)
			{
				arguments.Append(" --slope-mode");
			}

			foreach (RrdGraphDEF definition in this.DataDefinitions)
			{
				arguments.Append(' ').Append(RrdTool.Quote(definition.ToString()));
			}

			foreach (IRrdGraphElement element in this.GraphElements)
			{
				arguments.Append(' ').Append(RrdTool.Quote(element.ToString()));
			}

			return arguments.ToString();
		}
	}

	/// <summary>
	/// Names the values of one data source of an RRD file, for the graph elements to draw.
	/// </summary>
	public class RrdGraphDEF
	{
		private readonly string name;
		private readonly string file;
		private readonly string dataSource;
		private readonly RrdAggregateFunction function;

		public RrdGraphDEF(string name, string file, string dataSource, RrdAggregateFunction function)
		{
			this.name = name;
			this.file = file;
			this.dataSource = dataSource;
			this.function = function;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "DEF:{0}={1}:{2}:{3}", this.name, this.file, this.dataSource, this.function);
		}
	}

	/// <summary>
	/// Something a graph draws; its ToString is the element as <c>rrdtool graph</c> takes it.
	/// </summary>
	public interface IRrdGraphElement
	{
	}

	/// <summary>
	/// The colour, legend and stacking that lines and areas share.
	/// </summary>
	public abstract class RrdGraphElementBase : IRrdGraphElement
	{
		private readonly string name;

		protected RrdGraphElementBase(string name)
		{
			this.name = name;
		}

		public RrdGraphColor Color { get; set; }

		public string Legend { get; set; }

		public bool UseStack { get; set; }

		protected string Format(string type)
		{
			return string.Format(
				"{0}:{1}{2}:{3}{4}",
				type,
				this.name,
				this.Color,
				(this.Legend ?? string.Empty).Replace(":", "\\:"),
				this.UseStack ? ":STACK" : string.Empty);
		}
	}

	public class RrdGraphElementLine : RrdGraphElementBase
	{
		public RrdGraphElementLine(string name)
			: base(name)
		{
			this.Width = 1f;
		}

		public float Width { get; set; }

		public override string ToString()
		{
			return this.Format("LINE" + this.Width.ToString(CultureInfo.InvariantCulture));
		}
	}

	public class RrdGraphElementArea : RrdGraphElementBase
	{
		public RrdGraphElementArea(string name)
			: base(name)
		{
		}

		public override string ToString()
		{
			return this.Format("AREA");
		}
	}

	public class RrdGraphColor
	{
		private readonly Color color;

		private RrdGraphColor(Color color)
		{
			this.color = color;
		}

		public static RrdGraphColor FromSystemDrawingColor(Color color)
		{
			return new RrdGraphColor(color);
		}

		/// <summary>
		/// The colour as rrdtool writes it, #RRGGBB.
		/// </summary>
		public override string ToString()
		{
			return string.Format("#{0:X2}{1:X2}{2:X2}", this.color.R, this.color.G, this.color.B);
		}
	}
}

/*
 * Puts log4net loggers behind ILogger. GetCurrentClassLogger reads the calling method's declaring
 * type from the stack, asks log4net for the logger of that type and wraps it in a private adapter
 * whose members each forward to the matching log4net call.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;

namespace ExitGames.Logging
{
	/// <summary>
	/// Creates loggers that write through log4net; its configuration decides what is written where.
	/// </summary>
	public static class LogManager
	{
		/// <summary>
		/// Gets the logger named after the class that calls this method.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static ILogger GetCurrentClassLogger()
		{
			// Frame 1 is the caller of this method, and NoInlining keeps this method in its own
			// frame so that index holds. When the call sits in a static field initializer, as it
			// does in this library's classes, the caller is that class's static constructor, so
			// the declaring type is the class itself.
			Type type = new StackFrame(1, false).GetMethod().DeclaringType;
			return new Log4NetLogger(log4net.LogManager.GetLogger(type));
		}

		/// <summary>
		/// Adds no filtering of its own: the enabled flags and messages go straight to log4net, so
		/// log4net's configuration alone decides what is written.
		/// </summary>
		private sealed class Log4NetLogger : ILogger
		{
			private readonly ILog log;

			public Log4NetLogger(ILog log)
			{
				this.log = log;
			}

			public bool IsDebugEnabled { get { return this.log.IsDebugEnabled; } }

			public bool IsInfoEnabled { get { return this.log.IsInfoEnabled; } }

			public bool IsWarnEnabled { get { return this.log.IsWarnEnabled; } }

			public bool IsErrorEnabled { get { return this.log.IsErrorEnabled; } }

			public void Debug(object message)
			{
				this.log.Debug(message);
			}

			public void DebugFormat(string format, params object[] args)
			{
				this.log.DebugFormat(format, args);
			}

			public void InfoFormat(string format, params object[] args)
			{
				this.log.InfoFormat(format, args);
			}

			public void WarnFormat(string format, params object[] args)
			{
				this.log.WarnFormat(format, args);
			}

			public void Error(object message)
			{
				this.log.Error(message);
			}

			public void Error(object message, Exception exception)
			{
				this.log.Error(message, exception);
			}

			public void ErrorFormat(string format, params object[] args)
			{
				this.log.ErrorFormat(format, args);
			}
		}
	}
}

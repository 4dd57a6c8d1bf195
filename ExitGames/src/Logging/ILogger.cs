using System;

namespace ExitGames.Logging
{
	/// <summary>
	/// The logger used by all classes of this library; <see cref="LogManager"/> hands out instances.
	/// </summary>
	public interface ILogger
	{
		bool IsDebugEnabled { get; }

		bool IsInfoEnabled { get; }

		bool IsWarnEnabled { get; }

		bool IsErrorEnabled { get; }

		void Debug(object message);

		void DebugFormat(string format, params object[] args);

		void InfoFormat(string format, params object[] args);

		void WarnFormat(string format, params object[] args);

		void Error(object message);

		void Error(object message, Exception exception);

		void ErrorFormat(string format, params object[] args);
	}
}

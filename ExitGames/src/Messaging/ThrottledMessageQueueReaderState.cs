/*
 * States of a queue reader: not started, running, or stopped by cause.
 */
namespace ExitGames.Messaging
{
	public enum ThrottledMessageQueueReaderState
	{
		Initial,
		Running,
		StoppedByUser,
		StoppedByException,
		StoppedByTimeout
	}
}

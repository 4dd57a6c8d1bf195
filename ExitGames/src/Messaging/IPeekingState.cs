namespace ExitGames.Messaging
{
	/// <summary>
	/// A state of a <see cref="ThrottledMessageQueue"/>: decides what each queue operation does while
	/// the queue is in it.
	/// </summary>
	public interface IPeekingState
	{
		void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader);

		void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader);

		void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader);

		void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader);

		void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader);
	}
}

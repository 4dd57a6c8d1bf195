namespace ExitGames.Messaging
{
	/// <summary>
	/// When a dispatched message is removed from its queue.
	/// </summary>
	public enum MessageRemoveBehavior
	{
		/// <summary>
		/// The message is peeked, dispatched, then removed; a failed dispatch leaves it in the queue.
		/// </summary>
		AfterDispatch,

		/// <summary>
		/// The message is received, and so removed, before it is dispatched.
		/// </summary>
		BeforeDispatch
	}
}

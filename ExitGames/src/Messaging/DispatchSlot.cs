using System;
using System.Messaging;

namespace ExitGames.Messaging
{
	internal sealed class DispatchSlot
	{
		/// <summary>
		/// Holds a failure raised while this slot's message was being processed.
		/// </summary>
		public Exception Exception { get; set; }

		public Message Message { get; set; }

		// point back to the slot's owner, so that there is no need to traverse system structure
		public ThrottledMessageQueue MessageQueue { get; set; }

		// per message processing timeout
		public bool Timeout { get; set; }

		/// <summary>
		/// Disposing this stops the per-message timeout for the slot.
		/// </summary>
		public IDisposable Timer { get; set; }
	}
}

using System.Messaging;
using System.Threading;

namespace ExitGames.Messaging
{
	public sealed class ThrottledMessageQueue : MessageQueue
	{
		private IPeekingState state;
		internal readonly ManualResetEvent StopEvent;

		internal ThrottledMessageQueue(string path, IPeekingState initialState)
			: base(path)
		{
			// Each state object decides how Start, Stop, Ready, Wait and Completed behave; Transit
			// replaces it.
			this.state = initialState;

			// default values
			DispatchCountPerInterval = 1;
			// Defaults that callers may change before the reader starts.
			MessageRemoveBehavior = MessageRemoveBehavior.AfterDispatch;

			// needs to be signaled in initial state
			StopEvent = new ManualResetEvent(true);

			// message sequence
			PeekAction = PeekAction.Current;
		}

		// how much messages are dispatched per processing interval, must be >0
		public int DispatchCountPerInterval { get; set; }

		// control if message should be removed or not
		public MessageRemoveBehavior MessageRemoveBehavior { get; set; }

		internal Cursor Cursor { get; set; }

		internal PeekAction PeekAction { get; set; }

		public IPeekingState State { get { return this.state; } }

		/// <summary>
		/// Every queue operation below is forwarded to the current state, so the same call behaves
		/// differently depending on the state.
		/// </summary>
		internal void Completed(ThrottledMessageQueueReader reader)
		{
			this.state.Completed(this, reader);
		}

		internal void Ready(ThrottledMessageQueueReader reader)
		{
			this.state.Ready(this, reader);
		}

		internal void Start(ThrottledMessageQueueReader reader)
		{
			this.state.Start(this, reader);
		}

		internal void Stop(ThrottledMessageQueueReader reader)
		{
			this.state.Stop(this, reader);
		}

		/// <summary>
		/// The state is replaced without a lock; callers must keep transitions on one thread at a
		/// time.
		/// </summary>
		internal void Transit(ThrottledMessageQueueReader reader, IPeekingState peekingState)
		{
			if (reader.Logger.IsDebugEnabled)
			{
				reader.Logger.DebugFormat("Transit at {0}: {1} -> {2}", this.Path, this.state.GetType().Name,
				                          peekingState.GetType().Name);
			}

			this.state = peekingState;
		}

		internal void Wait(ThrottledMessageQueueReader reader)
		{
			this.state.Wait(this, reader);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="T:System.ComponentModel.Component"/> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The cursor is optional and is closed only on explicit disposal, never from the
			// finalizer path.
			if (disposing && Cursor != null)
			{
				Cursor.Close();
				Cursor.Dispose();
			}

			base.Dispose(disposing);
		}
	}
}

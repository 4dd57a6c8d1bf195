using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Concurrency.Core;
using ExitGames.Logging;

namespace ExitGames.Concurrency.Fibers
{
	/// <summary>
	/// Runs queued actions in order, one batch at a time on the thread pool; each batch is handed to
	/// the executor. Actions queued before <see cref="Start"/> wait for it; after <see cref="Stop"/>
	/// queued and scheduled actions are dropped.
	/// </summary>
	public sealed class PoolFiber : IDisposable
	{
		private readonly object syncRoot = new object();
		private readonly IExecutor executor;

		/// <summary>
		/// Pending timers are referenced here, so a timer whose handle the caller drops still fires.
		/// </summary>
		private readonly HashSet<ScheduledAction> scheduledActions = new HashSet<ScheduledAction>();

		private List<Action> queue = new List<Action>();
		private bool started;
		private bool stopped;
		private bool flushing;

		public PoolFiber()
			: this(new DefaultExecutor())
		{
		}

		public PoolFiber(IExecutor executor)
		{
			this.executor = executor;
		}

		public void Start()
		{
			lock (this.syncRoot)
			{
				this.started = true;
				this.FlushIfNeeded();
			}
		}

		public void Stop()
		{
			ScheduledAction[] pending;
			lock (this.syncRoot)
			{
				this.stopped = true;
				this.queue.Clear();
				pending = this.scheduledActions.ToArray();
			}

			foreach (ScheduledAction scheduledAction in pending)
			{
				scheduledAction.Dispose();
			}
		}

		public void Dispose()
		{
			this.Stop();
		}

		public void Enqueue(Action action)
		{
			lock (this.syncRoot)
			{
				if (this.stopped)
				{
					return;
				}

				this.queue.Add(action);
				this.FlushIfNeeded();
			}
		}

		/// <summary>
		/// Enqueues the action once <paramref name="milliseconds"/> have passed; disposing the
		/// returned handle before then cancels it.
		/// </summary>
		public IDisposable Schedule(Action action, long milliseconds)
		{
			var scheduledAction = new ScheduledAction(this, action);
			lock (this.syncRoot)
			{
				if (this.stopped)
				{
					return scheduledAction;
				}

				this.scheduledActions.Add(scheduledAction);
			}

			scheduledAction.Start(milliseconds);
			return scheduledAction;
		}

		// called with syncRoot held
		private void FlushIfNeeded()
		{
			if (this.started && !this.stopped && !this.flushing && this.queue.Count > 0)
			{
				this.flushing = true;
				ThreadPool.QueueUserWorkItem(this.Flush);
			}
		}

		private void Flush(object state)
		{
			List<Action> batch;
			lock (this.syncRoot)
			{
				batch = this.queue;
				this.queue = new List<Action>();
			}

			try
			{
				this.executor.Execute(batch);
			}
			finally
			{
				lock (this.syncRoot)
				{
					this.flushing = false;
					this.FlushIfNeeded();
				}
			}
		}

		private sealed class ScheduledAction : IDisposable
		{
			private readonly PoolFiber fiber;
			private readonly Action action;
			private readonly Timer timer;

			public ScheduledAction(PoolFiber fiber, Action action)
			{
				this.fiber = fiber;
				this.action = action;
				this.timer = new Timer(this.Fire, null, Timeout.Infinite, Timeout.Infinite);
			}

			public void Start(long milliseconds)
			{
				this.timer.Change(milliseconds, Timeout.Infinite);
			}

			public void Dispose()
			{
				lock (this.fiber.syncRoot)
				{
					this.fiber.scheduledActions.Remove(this);
				}

				this.timer.Dispose();
			}

			private void Fire(object state)
			{
				lock (this.fiber.syncRoot)
				{
					// removed means cancelled
					if (!this.fiber.scheduledActions.Remove(this))
					{
						return;
					}

					this.fiber.Enqueue(this.action);
				}

				this.timer.Dispose();
			}
		}

		/// <summary>
		/// Runs each action; an exception is logged and the next action still runs.
		/// </summary>
		private sealed class DefaultExecutor : IExecutor
		{
			private static readonly ILogger log = LogManager.GetCurrentClassLogger();

			public void Execute(List<Action> actionList)
			{
				foreach (Action action in actionList)
				{
					this.Execute(action);
				}
			}

			public void Execute(Action action)
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					log.Error(ex);
				}
			}
		}
	}
}

/*
 * Reads messages from one or more message queues and hands each one to the Dispatch handlers
 * asynchronously. A fixed pool of dispatch slots throttles the work, and each used slot rests for
 * DispatchInterval before it can carry another message. Bookkeeping runs on one PoolFiber whose
 * BatchExecutor calls StartPeeking after every batch, which lets each queue's peeking state begin
 * an asynchronous peek. A completed peek is posted back to the fiber, reads as many messages as
 * ready slots allow, and dispatches them; handler completions and timeout timers also run on the
 * fiber. Stopping waits until the only dispatches left are ones that already timed out, then sets
 * each queue's StopEvent.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Messaging;
using System.Runtime.CompilerServices;
using System.Threading;

using ExitGames.Concurrency.Core;
using ExitGames.Concurrency.Fibers;
using ExitGames.Logging;

#endregion

namespace ExitGames.Messaging
{
    /// <summary>
    /// Public members may be called from any thread, but the slot queues, currentDispatch and the
    /// timeout counter are only changed inside fiber actions, apart from Start filling readySlots
    /// before it enqueues anything.
    /// </summary>
    public class ThrottledMessageQueueReader : IDisposable
    {
        /// <summary>
        /// Used whenever Logger is set to null.
        /// </summary>
        private static readonly ILogger defaultLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Runs every fiber action; whatever a batch did, its finally calls StartPeeking so queues
        /// whose state changed (slot freed, peek completed, stop requested) are acted on right
        /// after the batch.
        /// </summary>
        private sealed class BatchExecutor : IExecutor
        {
            private readonly ThrottledMessageQueueReader reader;
            public BatchExecutor(ThrottledMessageQueueReader reader)
            {
                this.reader = reader;
            }
            public void Execute(List<Action> actionList)
            {
                try
                {
                    // a failing action stops the reader, but the rest of the batch still runs
                    foreach (var actionItem in actionList)
                    {
                        try
                        {
                            actionItem();
                        }
                        catch (Exception ex)
                        {
                            // Non-timeout queue errors rethrown by
                            // PeekCompleted(ThrottledMessageQueue) and removal errors from
                            // DispatchMessageCompleted end up here.
                            reader.InvokeError(ex);
                            this.reader.StopPeeking(ThrottledMessageQueueReaderState.StoppedByException);
                        }
                    }
                }
                finally
                {
                    // Inside finally so peeking resumes, or StoppingState gets its drain check,
                    // after every batch, including one with failures.
                    this.reader.StartPeeking();
                }
            }
            /// <summary>
            /// Single-action path with the same error handling and trailing StartPeeking as the
            /// batch overload.
            /// </summary>
            public void Execute(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    reader.InvokeError(ex);
                    this.reader.StopPeeking(ThrottledMessageQueueReaderState.StoppedByException);
                }
                finally
                {
                    this.reader.StartPeeking();
                }
            }
        }
        /// <summary>
        /// A queue is in this state while an asynchronous peek is outstanding; Start and Ready do
        /// nothing, so no second peek is begun.
        /// </summary>
        private sealed class PeekingState : IPeekingState
        {
            public static readonly PeekingState Instance = new PeekingState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, ReadyForPeekingState.Instance);
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // The queue cannot go straight to StoppingState while its peek is outstanding;
                // PeekingStoppingState waits for that peek to complete.
                queue.Transit(reader, PeekingStoppingState.Instance);
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // Wait is only expected after a peek has completed, so it is rejected while a peek
                // is outstanding.
                throw new NotSupportedException();
            }
        }
        /// <summary>
        /// Stop was requested while a peek was outstanding; every call except Completed is ignored,
        /// and Completed moves the queue to StoppingState.
        /// </summary>
        private sealed class PeekingStoppingState : IPeekingState
        {
            public static readonly PeekingStoppingState Instance = new PeekingStoppingState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, StoppingState.Instance);
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
        }
        /// <summary>
        /// A queue in this state has no peek outstanding and begins one on the next Start.
        /// </summary>
        private sealed class ReadyForPeekingState : IPeekingState
        {
            public static readonly ReadyForPeekingState Instance = new ReadyForPeekingState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // No peek is outstanding here, so a completion is unexpected.
                throw new NotSupportedException();
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                if (reader.Logger.IsDebugEnabled)
                {
                    reader.Logger.DebugFormat("BeginPeek at {0}", queue.Path);
                }
                // Peeks asynchronously at the queue cursor for up to PeekTimeout (default 5
                // seconds); the queue is passed as async state so PeekCompleted(IAsyncResult)
                // knows which queue finished.
                queue.BeginPeek(reader.PeekTimeout, queue.Cursor, queue.PeekAction, queue, reader.PeekCompleted);
                queue.Transit(reader, PeekingState.Instance);
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, StoppingState.Instance);
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // Chosen when no ready slot is left, so no new peek starts until ReadySlot reports
                // a free slot.
                queue.Transit(reader, WaitingState.Instance);
            }
        }
        /// <summary>
        /// Every call is ignored; Start() moves the queue out by transiting it straight to
        /// ReadyForPeekingState.
        /// </summary>
        private sealed class StoppedState : IPeekingState
        {
            public static readonly StoppedState Instance = new StoppedState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
        }
        /// <summary>
        /// Waits for in-flight dispatches to drain; the check runs on Start, which StartPeeking
        /// calls after every fiber batch.
        /// </summary>
        private sealed class StoppingState : IPeekingState
        {
            public static readonly StoppingState Instance = new StoppingState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // currentDispatch includes dispatches that already timed out, and those are not
                // waited for. Example: two dispatches in flight with one timed out gives 2 != 1,
                // so the queue keeps waiting; once the live one completes, 1 == 1 and it stops.
                // The counts are reader-wide, so each queue waits for the dispatches of all
                // queues.
                if (reader.currentDispatch.Count == reader.currentDispatchTimeouts)
                {
                    queue.Transit(reader, StoppedState.Instance);
                    if (reader.Logger.IsDebugEnabled)
                    {
                        reader.Logger.DebugFormat("Listening stopped {0}", queue.Path);
                    }
                    
                    // Read by EndStop and IsStopped; Start() resets it.
                    queue.StopEvent.Set();

                    // Before the last queue stops this is false, and afterwards every queue is in
                    // StoppedState, whose Start does nothing, so Stopped is raised once per stop.
                    if (reader.IsStopped)
                    {
                        if (reader.Logger.IsInfoEnabled)
                        {
                            reader.Logger.InfoFormat("Listening stopped {0} with state {1}", reader.Paths, reader.State);
                        }
                        reader.InvokeStopped();
                    }
                }
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
        }
        /// <summary>
        /// A queue whose last peek round used up every ready slot; it idles until Ready (from
        /// ReadySlot) or Completed returns it to ReadyForPeekingState.
        /// </summary>
        private sealed class WaitingState : IPeekingState
        {
            public static readonly WaitingState Instance = new WaitingState();
            public void Completed(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, ReadyForPeekingState.Instance);
            }
            public void Ready(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, ReadyForPeekingState.Instance);
            }
            public void Start(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
            }
            public void Stop(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                queue.Transit(reader, StoppingState.Instance);
            }
            public void Wait(ThrottledMessageQueue queue, ThrottledMessageQueueReader reader)
            {
                // The queue is already waiting, so a second Wait is rejected.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Handlers are started with BeginInvoke off the fiber; in AfterDispatch mode the message
        /// stays in its queue until the handler has returned without error.
        /// </summary>
        public delegate void MessageDispatchEventHandler(ThrottledMessageQueueReader reader, ThrottledMessageQueue queue, Message message);

        /// <summary>
        /// Ids of messages whose dispatch has started and not yet completed, timed-out ones
        /// included; it also blocks dispatching the same id twice.
        /// </summary>
        private readonly HashSet<string> currentDispatch;
        /// <summary>
        /// Slots that finished a dispatch and rest here until ReadySlot moves them back to
        /// readySlots.
        /// </summary>
        private readonly Queue<DispatchSlot> dormantSlots;
        private readonly PoolFiber fiber;
        private readonly ThrottledMessageQueue[] messageQueues;
        /// <summary>
        /// Free slots; each dispatch takes one, so their count caps how many messages a peek round
        /// can start.
        /// </summary>
        private readonly Queue<DispatchSlot> readySlots;
        /// <summary>
        /// How many entries in currentDispatch have timed out and are still running; each of those
        /// had its slot replaced.
        /// </summary>
        private int currentDispatchTimeouts;
        /// <summary>
        /// Queue index that StartPeeking begins with, rotated on each call.
        /// </summary>
        private int lastIndex;
        private ILogger logger;
        private MessageDispatchEventHandler dispatchEvent;
        private Action<ThrottledMessageQueueReader, Exception> errorEvent;
        private Action<ThrottledMessageQueueReader> stoppedEvent;
        private Action<ThrottledMessageQueueReader, Message> timeoutEvent;
        /// <summary>
        /// Each path becomes a queue in StoppedState; slots are created, and the fiber started,
        /// only by Start.
        /// </summary>
        public ThrottledMessageQueueReader(params string[] messageQueuePaths)
        {
            if (messageQueuePaths == null)
            {
                throw new ArgumentNullException("messageQueuePaths");
            }
            this.logger = defaultLogger;
            this.DispatchInterval = TimeSpan.Zero;
            this.MaxDispatchCountPerInterval = 1;
            this.messageQueues = new ThrottledMessageQueue[messageQueuePaths.Length];
            for (int i = 0; i < messageQueuePaths.Length; i++)
            {
                this.messageQueues[i] = new ThrottledMessageQueue(messageQueuePaths[i], StoppedState.Instance);
            }
            this.DispatchTimeout = TimeSpan.FromMinutes(2);
            this.MaxDispatchTimeoutCount = 9;
            this.dormantSlots = new Queue<DispatchSlot>();
            this.fiber = new PoolFiber(new BatchExecutor(this));
            this.PeekTimeout = TimeSpan.FromSeconds(5);
            this.currentDispatch = new HashSet<string>();
            this.readySlots = new Queue<DispatchSlot>();
            this.State = ThrottledMessageQueueReaderState.Initial;
        }

        /// <summary>
        /// Check whether all queues are stopped.
        /// </summary>
        public bool IsStopped
        {
            // WaitOne(0) tests the event without blocking; the result is true only when every
            // queue's StopEvent is set, and also true for an empty queue list.
            get
            {
                bool result = true;
                this.ForAllQueues(q => result &= q.StopEvent.WaitOne(0));
                return result;
            }
        }

        public bool IsStoppedAny
        {
            get
            {
                // True as soon as one queue's StopEvent is set.
                bool result = false;
                this.ForAllQueues(q => result |= q.StopEvent.WaitOne(0));
                return result;
            }
        }

        /// <summary>
        /// Amount of time before the next message is dispatched after
        /// dispatching <see cref="MaxDispatchCountPerInterval"/> messages.
        /// </summary>
        /// <remarks>
        /// See also <see cref="MaxDispatchCountPerInterval"/>.
        /// </remarks>
        public TimeSpan DispatchInterval { get; set; }

        /// <summary>
        /// Amount of time to wait before assuming that the dispatch hung, which counts towards
        /// <see cref="MaxDispatchTimeoutCount"/>. Default is 2 minutes.
        /// </summary>
        /// <remarks>
        /// Callbacks at the <see cref="Timeout"/> event handler are invoked after this
        /// amount of time has passed since the message dispatched has began.
        /// </remarks>
        public TimeSpan DispatchTimeout { get; set; }

        public event MessageDispatchEventHandler Dispatch
        {
            // Synchronized accessors lock the instance, so concurrent subscriptions do not lose
            // each other's delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { dispatchEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { dispatchEvent -= value; }
        }

        /// <summary>
        /// The event handler which is invoked when an exception occurred and caused
        /// the listener to stop.
        /// </summary>
        public event Action<ThrottledMessageQueueReader, Exception> Error
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { errorEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { errorEvent -= value; }
        }

        /// <summary>
        /// The event handler which is invoked when this listener has stopped.
        /// </summary>
        public event Action<ThrottledMessageQueueReader> Stopped
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { stoppedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { stoppedEvent -= value; }
        }

        /// <summary>
        /// The event handler which is invoked when a message dispatch timed out.
        /// </summary>
        public event Action<ThrottledMessageQueueReader, Message> Timeout
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { timeoutEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { timeoutEvent -= value; }
        }

        /// <summary>
        /// The <see cref="ILogger"/> instance to use for logging purpose.
        /// </summary>
        public ILogger Logger
        {
            get
            {
                return this.logger;
            }
            set
            {
                // Null restores the class-wide default logger.
                this.logger = value ?? defaultLogger;
            }
        }

        /// <summary>
        /// Amount of messages to dispatch in each <see cref="DispatchInterval"/>.
        /// Default is 1.
        /// </summary>
        public int MaxDispatchCountPerInterval { get; set; }

        /// <summary>
        /// Amount of consecutive <see cref="DispatchTimeout"/> allowed.
        /// When this amount is passed, the listener will stop.
        /// </summary>
        public int MaxDispatchTimeoutCount { get; set; }

        /// <summary>
        /// The message formatter to use when the queue is created.
        /// </summary>
        public IMessageFormatter MessageFormatter { get; set; }

        /// <summary>
        /// Message queues to listen to.
        /// </summary>
        public ThrottledMessageQueue[] MessageQueues { get { return this.messageQueues; } }

        /// <summary>
        /// Message queue paths, delimited by semi-colon ';'.
        /// </summary>
        public string Paths
        {
            get
            {
                // Each path gets a trailing ';', so queues a and b give "a;b;", and no queues give
                // an empty string.
                string result = string.Empty;
                this.ForAllQueues(q => result += q.Path + ";");
                return result;
            }
        }

        /// <summary>
        /// The amount of time to wait on each peek call.
        /// </summary>
        public TimeSpan PeekTimeout { get; set; }

        /// <summary>
        /// The current listener state.
        /// </summary>
        public ThrottledMessageQueueReaderState State { get; private set; }

        /// <summary>
        /// Issue to stop listening.
        /// </summary>
        public void BeginStop()
        {
            // Returns at once; the stop runs on the fiber after already queued actions, and the
            // StopEvents are set later by StoppingState.Start.
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("BeginStop {0}", this.Paths);
            }
            this.fiber.Enqueue(() => this.StopPeeking(ThrottledMessageQueueReaderState.StoppedByUser));
        }

        /// <summary>
        /// Wait for all queues to stop within <paramref name="waitSeconds"/>
        /// </summary>
        /// <param name="waitSeconds">Number of seconds to wait</param>
        /// <returns>
        /// True if successfully stopped within specified time.
        /// </returns>
        public bool EndStop(int waitSeconds)
        {
            // One time budget is shared by all queues, and each wait subtracts its elapsed time.
            // Example: 10 seconds gives 10000 ms; if the first queue takes 3000 ms, the second may
            // wait at most 7000 ms, and at 0 the remaining queues are only tested without
            // blocking.
            int ms = waitSeconds * 1000;
            bool result = true;
            this.ForAllQueues(q =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                result &= q.StopEvent.WaitOne(ms);
                ms = Math.Max(0, ms - (int)stopwatch.ElapsedMilliseconds);
            });
            return result;
        }

        public void InvokeError(Exception ex)
        {
            // Copying the field first means a concurrent unsubscribe cannot null it between the
            // test and the call.
            Action<ThrottledMessageQueueReader, Exception> handler = this.errorEvent;
            if (handler != null)
            {
                handler(this, ex);
            }
            else
            {
                // With no subscriber the exception is only logged.
                this.Logger.Error(string.Format("Exception at {0}: {1}({2})",
                    this.Paths, ex.GetType().Name, ex.Message), ex);
            }
        }

        /// <summary>
        /// Unlike InvokeError, nothing is logged when no one subscribes.
        /// </summary>
        public void InvokeTimeout(Message message)
        {
            Action<ThrottledMessageQueueReader, Message> handler = this.timeoutEvent;
            if (handler != null)
            {
                handler(this, message);
            }
        }

        /// <summary>
        /// Start listening.
        /// </summary>
        public void Start()
        {
            // Every queue must be stopped, including after a previous run; one running queue makes
            // this throw.
            if (!this.IsStopped)
            {
                throw new InvalidOperationException("Listening already started: " + this.Paths);
            }
            if (this.MessageFormatter == null)
            {
                this.MessageFormatter = new BinaryMessageFormatter();
            }
            // Each run resets the stop signal and opens a fresh cursor, so reading begins again
            // from the front of each queue.
            this.ForAllQueues(msmq =>
            {
                msmq.Formatter = this.MessageFormatter;
                msmq.StopEvent.Reset();
                msmq.Cursor = msmq.CreateCursor();
            });
            // slots left from an earlier run count, so a restart keeps MaxDispatchCountPerInterval slots
            for (int i = this.readySlots.Count + this.dormantSlots.Count; i < this.MaxDispatchCountPerInterval; i++)
            {
                this.readySlots.Enqueue(new DispatchSlot());
            }
            this.fiber.Start();
            if (this.Logger.IsInfoEnabled)
            {
                this.Logger.InfoFormat("Listening started {0}", this.Paths);
            }
            // Running is set first: peeking starts right after the batch with the transit, and a dispatch can stop the reader before a later action runs.
            this.fiber.Enqueue(() => this.State = ThrottledMessageQueueReaderState.Running);
            this.fiber.Enqueue(() => this.ForAllQueues(q => q.Transit(this, ReadyForPeekingState.Instance)));
        }

        /// <summary>
        /// Stop listening with timeout in seconds.
        /// </summary>
        /// <param name="waitSeconds">Number of seconds to wait</param>
        /// <returns>True if successfully stopped within the time limit.</returns>
        public bool Stop(int waitSeconds)
        {
            // A reader that is already stopped returns true without queuing a stop.
            if (!this.IsStopped)
            {
                this.BeginStop();
                return this.EndStop(waitSeconds);
            }
            return true;
        }

        /// <summary>
        /// Stop listening if listening is started, with 60 seconds timeout.
        /// </summary>
        /// <exception cref="TimeoutException">When stopping timed out.</exception>
        public void Stop()
        {
            if (!this.Stop(60))
            {
                throw new TimeoutException("Timeout on stop listening " + this.Paths);
            }
        }

        /// <summary>
        /// Dispose and stop listening.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Stop may throw TimeoutException; the finally still disposes the queues and the
                // fiber.
                this.Stop();
            }
            finally
            {
                this.ForAllQueues(q => q.Dispose());
                this.fiber.Dispose();
            }
        }

        /// <summary>
        /// Runs on the fiber and needs at least one ready slot, which PeekCompleted checks; it
        /// returns false, consuming no slot, only for an id already being dispatched.
        /// </summary>
        private bool DispatchMessage(ThrottledMessageQueue sender, Message message)
        {
            string messageId = message.Id;
            if (!this.currentDispatch.Add(messageId))
            {
                this.Logger.WarnFormat("already dispatching: should not happen - added same queue twice?");
                return false;
            }
            DispatchSlot slot = this.readySlots.Dequeue();
            slot.Message = message;
            slot.MessageQueue = sender;
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("Dispatch message {0}\\{1}; {2} in progress, {3} dormant, {4} timeouts",
                    sender.Path, message.Label, this.currentDispatch.Count, this.dormantSlots.Count, this.currentDispatchTimeouts);
            }
            MessageDispatchEventHandler handler = this.dispatchEvent;
            if (handler != null)
            {
                // The timeout runs on the fiber and so is serialized with the completion; the
                // default 2 minutes is 120000 ms.
                slot.Timer = this.fiber.Schedule(() => this.DispatchMessageTimeout(slot, messageId), (long)this.DispatchTimeout.TotalMilliseconds);
                // The handler is passed as async state so the callback can call EndInvoke on it.
                handler.BeginInvoke(this, sender, message, ar => this.DispatchMessageCallback(ar, slot), handler);
            }
            else
            {
                // With no subscriber the message counts as dispatched at once, so in AfterDispatch
                // mode it is removed from the queue without being handled.
                this.DispatchMessageCompleted(slot);
            }
            return true;
        }

        /// <summary>
        /// Runs on the thread that finished the handler, off the fiber; it only touches the slot
        /// and hands the rest to the fiber.
        /// </summary>
        private void DispatchMessageCallback(IAsyncResult ar, DispatchSlot slot)
        {
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("DispatchMessageCallback {0}", slot.MessageQueue.Path);
            }
            slot.Timer.Dispose();
            try
            {
                var dispatchEventHandler = (MessageDispatchEventHandler)ar.AsyncState;
                // EndInvoke rethrows any handler exception, which is kept on the slot and reported
                // from the fiber.
                dispatchEventHandler.EndInvoke(ar);
                slot.Exception = null;
            }
            catch (Exception ex)
            {
                slot.Exception = ex;
            }
            this.fiber.Enqueue(() => this.DispatchMessageCompleted(slot));
        }

        /// <summary>
        /// Runs on the fiber after a handler returns, or at once without handlers; it reports
        /// failures, removes the message in AfterDispatch mode, and then returns or drops the slot.
        /// </summary>
        private void DispatchMessageCompleted(DispatchSlot slot)
        {
            ThrottledMessageQueue sender = slot.MessageQueue;
            Message message = slot.Message;
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("DispatchMessageCompleted {0}; {1} in progress, {2} dormant, {3} timeouts",
                    sender.Path, this.currentDispatch.Count, this.dormantSlots.Count, this.currentDispatchTimeouts);
            }
            // A handler failure stops the reader and skips removal, so in AfterDispatch mode the
            // message stays in its queue.
            if (slot.Exception != null)
            {
                this.InvokeError(slot.Exception);
                this.StopPeeking(ThrottledMessageQueueReaderState.StoppedByException);
            }
            else if (sender.MessageRemoveBehavior == MessageRemoveBehavior.AfterDispatch)
            {
                // In AfterDispatch mode the message was only peeked, so it is removed now by id.
                try
                {
                    sender.ReceiveById(message.Id);
                }
                catch (MessageQueueException mqex)
                {
                    // If the message was already received, or the queue raises
                    // InvalidOperationException, only a warning is logged; other queue errors go
                    // to BatchExecutor and stop the reader.
                    if (mqex.MessageQueueErrorCode == MessageQueueErrorCode.MessageAlreadyReceived)
                    {
                        this.Logger.WarnFormat("error MessageAlreadyReceived when removing message from '{0}'", sender.Path);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (InvalidOperationException)
                {
                    this.Logger.WarnFormat("error InvalidOperationException when removing message from '{0}'", sender.Path);
                }
            }
            this.currentDispatch.Remove(message.Id);
            // A timed-out slot was already replaced by a fresh one in DispatchMessageTimeout, so
            // it is dropped and only the timeout count goes down; returning it as well would grow
            // the pool beyond MaxDispatchCountPerInterval.
            if (slot.Timeout)
            {
                this.currentDispatchTimeouts--;
            }
            else
            {
                this.EnqueueSlot(slot);
            }
        }

        /// <summary>
        /// Fiber timer callback, fired DispatchTimeout after a dispatch started; the id check
        /// ignores a timer for a slot that now carries another message.
        /// </summary>
        private void DispatchMessageTimeout(DispatchSlot slot, string messageId)
        {
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("DispatchMessageTimeout {0}", slot.MessageQueue.Path);
            }
            Message message = slot.Message;
            if (message == null || message.Id != messageId)
            {
                return;
            }
            slot.Timeout = true;
            this.currentDispatchTimeouts++;
            this.InvokeTimeout(message);
            // This counts outstanding timeouts, not consecutive ones: with the default of 9, a
            // tenth dispatch hung at the same time stops the reader. In both branches a fresh slot
            // replaces the hung one, so the number of usable slots stays the same.
            if (this.currentDispatchTimeouts > this.MaxDispatchTimeoutCount)
            {
                this.EnqueueSlot(new DispatchSlot());
                this.Logger.WarnFormat("Stop listening {0} after {1} dispatch timeouts",
                    this.Paths, this.currentDispatchTimeouts);
                this.StopPeeking(ThrottledMessageQueueReaderState.StoppedByTimeout);
            }
            else
            {
                this.EnqueueSlot(new DispatchSlot());
            }
        }

        /// <summary>
        /// Slots freed or created after Start pass through dormantSlots, and each call schedules
        /// one ReadySlot, so the two queues stay paired. Example: MaxDispatchCountPerInterval 3 and
        /// DispatchInterval 1 s allow at most 3 dispatches at a time, and each slot rests 1 s after
        /// finishing before it can take another message.
        /// </summary>
        private void EnqueueSlot(DispatchSlot slot)
        {
            slot.MessageQueue = null;
            slot.Timer = null;
            this.dormantSlots.Enqueue(slot);
            // A zero interval makes the slot ready immediately, within the same fiber action.
            if (this.DispatchInterval == TimeSpan.Zero)
            {
                this.ReadySlot();
            }
            else
            {
                this.fiber.Schedule(this.ReadySlot, (long)this.DispatchInterval.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Visits the queues in array order.
        /// </summary>
        private void ForAllQueues(Action<ThrottledMessageQueue> action)
        {
            foreach (ThrottledMessageQueue msmq in this.messageQueues)
            {
                action(msmq);
            }
        }

        private void InvokeStopped()
        {
            Action<ThrottledMessageQueueReader> handler = this.stoppedEvent;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Fiber half of a peek completion: after the async peek found a message or timed out, it
        /// reads messages synchronously with zero timeout and dispatches them.
        /// </summary>
        private void PeekCompleted(ThrottledMessageQueue sender)
        {
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("PeekCompleted#2 {0}", sender.Path);
            }
            sender.Completed(this);
            // The first read looks at the message under the cursor; each successful read switches
            // to Next so the cursor advances.
            sender.PeekAction = PeekAction.Current;
            int dispatchCount = 0;
            // The loop ends at the first of these: no ready slot, the queue's
            // DispatchCountPerInterval reached, or the queue empty.
            while (this.readySlots.Count > 0 && dispatchCount < sender.DispatchCountPerInterval)
            {
                Message message;
                try
                {
                    // AfterDispatch mode peeks and leaves the message for DispatchMessageCompleted
                    // to remove; the other mode takes the message from the queue before dispatch.
                    message = sender.MessageRemoveBehavior == MessageRemoveBehavior.AfterDispatch
                            ? sender.Peek(TimeSpan.Zero, sender.Cursor, sender.PeekAction)
                            : sender.Receive(TimeSpan.Zero, sender.Cursor);
                    sender.PeekAction = PeekAction.Next;
                }
                catch (MessageQueueException mqex)
                {
                    // With zero timeout, IOTimeout means there is nothing more to read; PeekAction
                    // goes back to Current so the next round reads again at the cursor.
                    if (mqex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                    {
                        sender.PeekAction = PeekAction.Current;
                        break;
                    }
                    else
                    {
                        // Other errors reach BatchExecutor, which reports them and stops the
                        // reader.
                        throw;
                    }
                }
                if (this.DispatchMessage(sender, message))
                {
                    dispatchCount++;
                }
            }
            // With every slot in use, Wait moves a ReadyForPeekingState queue to WaitingState, so
            // StartPeeking begins no new peek until ReadySlot frees a slot.
            if (this.readySlots.Count == 0)
            {
                sender.Wait(this);
            }
        }

        /// <summary>
        /// Async peek callback, run off the fiber; it only ends the peek and posts the real work to
        /// the fiber.
        /// </summary>
        private void PeekCompleted(IAsyncResult ar)
        {
            try
            {
                var msmq = (ThrottledMessageQueue)ar.AsyncState;
                if (this.Logger.IsDebugEnabled)
                {
                    this.Logger.DebugFormat("PeekCompleted {0}", msmq.Path);
                }
                try
                {
                    msmq.EndPeek(ar);
                }
                catch (MessageQueueException mqex)
                {
                    // IOTimeout means PeekTimeout passed with no message; the fiber handler still
                    // runs, so the queue leaves PeekingState and a new peek is begun.
                    if (mqex.MessageQueueErrorCode != MessageQueueErrorCode.IOTimeout)
                    {
                        throw;
                    }
                }
                this.fiber.Enqueue(() => this.PeekCompleted(msmq));
            }
            catch (Exception ex)
            {
                this.InvokeError(ex);
                // The stop is posted to the fiber, like the other reader state changes.
                this.fiber.Enqueue(() => this.StopPeeking(ThrottledMessageQueueReaderState.StoppedByException));
            }
        }

        /// <summary>
        /// Moves the longest-resting slot to readySlots and lets each queue react: queues in
        /// WaitingState go back to ReadyForPeekingState, and the other states ignore it.
        /// </summary>
        private void ReadySlot()
        {
            this.readySlots.Enqueue(this.dormantSlots.Dequeue());
            this.ForAllQueues(q => q.Ready(this));
        }

        /// <summary>
        /// Rotates which queue starts first so the same queue does not always get the shared ready
        /// slots first. Example: three queues with lastIndex 1 are started in the order 1, 2, 0,
        /// and then lastIndex becomes 2.
        /// </summary>
        private void StartPeeking()
        {
            int count = messageQueues.Length;
            for (int i = 0; i < count; i++)
            {
                var index = (lastIndex + i) % count;
                messageQueues[index].Start(this);
            }

            lastIndex++;
            lastIndex %= count;
        }

        /// <summary>
        /// Asks every queue to stop: a queue in PeekingState waits for its peek to finish, queues
        /// in ReadyForPeekingState and WaitingState go to StoppingState, and stopping or stopped
        /// queues ignore it.
        /// </summary>
        private void StopPeeking(ThrottledMessageQueueReaderState state)
        {
            this.ForAllQueues(q => q.Stop(this));
            // Only the first cause is kept; for example, a user stop after a timeout stop leaves
            // the state at StoppedByTimeout.
            if (this.State == ThrottledMessageQueueReaderState.Running)
            {
                this.State = state;
            }
        }
    }
}

using System.Messaging;
using System.Threading;

namespace ExitGames.Messaging
{
    public class ThrottledMessageQueue : MessageQueue
    {
        private IPeekingState state;
        public ThrottledMessageQueue(string path, IPeekingState state)
            : base(path)
        {
            this.state = state;
            this.StopEvent = new ManualResetEvent(true);
        }

        public Cursor Cursor { get; set; }
        public int DispatchCountPerInterval { get; set; }
        public MessageRemoveBehavior MessageRemoveBehavior { get; set; }
        public PeekAction PeekAction { get; set; }
        public IPeekingState State { get { return this.state; } }
        public ManualResetEvent StopEvent { get; private set; }
        public void Start(ThrottledMessageQueueReader reader)
        {
            lock (this.state)
            {
                state.Start(this, reader);
            }
        }
        public void Stop(ThrottledMessageQueueReader reader)
        {
            lock (this.state)
            {
                state.Stop(this, reader);
            }
        }
        public void Transit(ThrottledMessageQueueReader reader, IPeekingState newState)
        {
            lock (this.state)
            {
                this.state = newState;
                if (reader.Logger.IsDebugEnabled)
                {
                    reader.Logger.DebugFormat("Transit {0}: {1}", Path, this.state);
                }
            }
        }
        public void Completed(ThrottledMessageQueueReader reader)
        {
            lock (this.state)
            {
                state.Completed(this, reader);
            }
        }
        public void Ready(ThrottledMessageQueueReader reader)
        {
            lock (this.state)
            {
                state.Ready(this, reader);
            }
        }
        public void Wait(ThrottledMessageQueueReader reader)
        {
            lock (this.state)
            {
                this.state.Wait(this, reader);
            }
        }
    }
}

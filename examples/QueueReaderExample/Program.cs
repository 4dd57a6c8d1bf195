using System;
using System.Messaging;
using System.Threading;
using ExitGames.Messaging;

namespace QueueReaderExample
{
	/// <summary>
	/// Fills a queue with a few messages, reads them with a ThrottledMessageQueueReader that
	/// dispatches one message every 200 ms, then stops the reader.
	/// </summary>
	internal static class Program
	{
		private const string QueuePath = @".\private$\QueueReaderExample";

		private const int MessageCount = 5;

		private static void Main()
		{
			using (var queue = new MessageQueue(QueuePath))
			{
				for (int i = 1; i <= MessageCount; i++)
				{
					queue.Send("message " + i);
				}
			}

			var reader = new ThrottledMessageQueueReader(QueuePath)
			{
				DispatchInterval = TimeSpan.FromMilliseconds(200),
				PeekTimeout = TimeSpan.FromSeconds(1)
			};

			using (reader)
			using (var dispatched = new CountdownEvent(MessageCount))
			{
				reader.Dispatch += (r, q, message) =>
				{
					Console.WriteLine("{0:HH:mm:ss.fff} dispatched: {1}", DateTime.Now, message.Body);
					dispatched.Signal();
				};
				reader.Error += (r, ex) => Console.WriteLine("error: {0}", ex.Message);

				reader.Start();
				dispatched.Wait(TimeSpan.FromSeconds(30));
				reader.Stop();
				Console.WriteLine("state: {0}", reader.State);
			}
		}
	}
}

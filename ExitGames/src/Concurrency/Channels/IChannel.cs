using System;
using ExitGames.Concurrency.Fibers;

namespace ExitGames.Concurrency.Channels
{
	/// <summary>
	/// A publisher whose messages reach each subscriber on the subscriber's fiber.
	/// </summary>
	public interface IChannel<T> : IPublisher<T>
	{
		/// <summary>
		/// Subscribes <paramref name="receive"/>, run on <paramref name="fiber"/>; disposing the
		/// result unsubscribes.
		/// </summary>
		IDisposable Subscribe(PoolFiber fiber, Action<T> receive);
	}
}

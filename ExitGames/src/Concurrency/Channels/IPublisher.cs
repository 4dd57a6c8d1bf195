namespace ExitGames.Concurrency.Channels
{
	/// <summary>
	/// Takes messages for the subscribers behind it.
	/// </summary>
	public interface IPublisher<T>
	{
		void Publish(T message);
	}
}

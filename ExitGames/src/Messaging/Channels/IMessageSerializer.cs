namespace ExitGames.Messaging.Channels
{
	/// <summary>
	/// Turns the values of a topic channel into bytes and back.
	/// </summary>
	public interface IMessageSerializer<T>
	{
		byte[] Serialize(T message);

		T Deserialize(byte[] data);
	}
}

using System;
using System.Threading;

namespace ExitGames.Threading
{
	/// <summary>
	/// Holds the read lock of a <see cref="ReaderWriterLockSlim"/> until it is disposed:
	/// <c>using (ReadLock.Enter(lock)) { ... }</c>.
	/// </summary>
	public sealed class ReadLock : IDisposable
	{
		private readonly ReaderWriterLockSlim readerWriterLock;

		private ReadLock(ReaderWriterLockSlim readerWriterLock)
		{
			this.readerWriterLock = readerWriterLock;
			readerWriterLock.EnterReadLock();
		}

		/// <summary>
		/// Takes the read lock and returns the handle that releases it.
		/// </summary>
		public static IDisposable Enter(ReaderWriterLockSlim readerWriterLock)
		{
			return new ReadLock(readerWriterLock);
		}

		public void Dispose()
		{
			this.readerWriterLock.ExitReadLock();
		}
	}
}

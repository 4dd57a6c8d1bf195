using System;
using System.Threading;

namespace ExitGames.Threading
{
	/// <summary>
	/// Holds the write lock of a <see cref="ReaderWriterLockSlim"/> until it is disposed:
	/// <c>using (WriteLock.Enter(lock)) { ... }</c>.
	/// </summary>
	public sealed class WriteLock : IDisposable
	{
		private readonly ReaderWriterLockSlim readerWriterLock;

		private WriteLock(ReaderWriterLockSlim readerWriterLock)
		{
			this.readerWriterLock = readerWriterLock;
			readerWriterLock.EnterWriteLock();
		}

		/// <summary>
		/// Takes the write lock and returns the handle that releases it.
		/// </summary>
		public static IDisposable Enter(ReaderWriterLockSlim readerWriterLock)
		{
			return new WriteLock(readerWriterLock);
		}

		public void Dispose()
		{
			this.readerWriterLock.ExitWriteLock();
		}
	}
}

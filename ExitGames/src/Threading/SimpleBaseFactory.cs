using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ExitGames.Threading
{
	// Required, because default interface implementation doesn't allow to
	// protect items.
	/// <summary>
	/// Maintains a collection of objects, thus decoupling collection from object manipulation.
	/// </summary>
	/// <typeparam name="S">Origin of keys for items, that this collection will create.</typeparam>
	/// <typeparam name="T">Type of item, that this collection will create and maintain.</typeparam>
	public abstract class SimpleBaseFactory<S, T>  : IDisposable
	{
		/// <summary>
		/// Creates a new instance of item <paramref name="T"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>new instance of item <paramref name="T"/>.</returns>
		protected abstract T CreateItem(S key);

		/// <summary>
		/// Requests the disposal of item <paramref name="T"/>.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		protected abstract void DisposeItem(S key, T value);

		/// <summary>
		/// Every access to this map goes through readerWriterLock; derived classes using Items must
		/// take the same lock.
		/// </summary>
		private readonly Dictionary<S, T> items = new Dictionary<S, T>();
		private readonly ReaderWriterLockSlim readerWriterLock = new ReaderWriterLockSlim();

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleBaseFactory&lt;S,T&gt;"/> class.
		/// </summary>
		public SimpleBaseFactory()
		{
		}

		/// <summary>
		/// Gets the items map.
		/// </summary>
		protected Dictionary<S, T> Items
		{
			get { return this.items; }
		}

		/// <summary>
		/// Gets the reader writer lock.
		/// </summary>
		protected ReaderWriterLockSlim ReaderWriterLock
		{
			get { return this.readerWriterLock; }
		}

		/// <summary>
		/// Adds item <paramref name="T"/> with the specified key.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <returns>
		/// 	<c>true</c> if item successfully added; else <c>false</c> if an item with the same key is already present.
		/// </returns>
		public bool Add(S key, T value)
		{
			// The check and the insert share one write lock, so two callers adding the same key
			// cannot both succeed.
			using (WriteLock.Enter(this.readerWriterLock))
			{
				if (this.items.ContainsKey(key))
				{
					return false;
				}

				this.items.Add(key, value);
				return true;
			}
		}

		/// <summary>
		/// Determines whether an item with the specified key exists.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">Returns the item with <param name="key"/>, when it exists or null, if key isn't found.</param>
		/// <returns>
		/// 	<c>true</c> if this instance exists the specified key; otherwise, <c>false</c>.
		/// </returns>
		public bool Exists(S key, out T value)
		{
			using (ReadLock.Enter(readerWriterLock))
			{
				return this.items.TryGetValue(key, out value);
			}
		}

		/// <summary>
		/// Returns a item with the key <paramref name="key"/> or creates a new one, if it does not exist.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <returns>An item <paramref name="T"/> for key <paramref name="key"/>.</returns>
		public T Get(S key)
		{
			T value;
			// A read lock first, so lookups of existing keys run concurrently; creation needs the
			// write lock below.
			using (ReadLock.Enter(this.readerWriterLock))
			{
				if (this.items.TryGetValue(key, out value))
				{
					return value;
				}
			}

			// The read lock is released before this point, because ReaderWriterLockSlim cannot
			// upgrade a read lock to a write lock held by the same thread.
			using (WriteLock.Enter(this.readerWriterLock))
			{
				if (!this.items.TryGetValue(key, out value)) // maybe other writer created the item before we entered write-lock
				{
					// CreateItem runs under the write lock, so it must not call back into this
					// collection or it will try to take the lock again.
					value = CreateItem(key);
					this.items.Add(key, value);
				}

				return value;
			}
		}

		/// <summary>
		/// Removes and disposes an item with the key <paramref name="key"/>.
		/// </summary>
		/// <param name="key">Item to dispose and remove.</param>
		/// <returns>
		/// 	<c>true</c> if item <paramref name="T"/> existed in this instance and was successfully removed and disposed;
		/// 	otherwise, <c>false</c>. This method also returns <c>false</c> if item <paramref name="key"/> was not found in
		/// 	this collection.
		/// </returns>
		public bool Remove(S key)
		{
			using (WriteLock.Enter(this.readerWriterLock))
			{
				T value;
				if (this.items.TryGetValue(key, out value))
				{
					this.items.Remove(key);
					// DisposeItem runs while the write lock is held; it must not reenter this
					// collection.
					DisposeItem(key, value);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Disposes this instance and removes all items.
		/// </summary>
		public void Reset()
		{
			using (WriteLock.Enter(this.readerWriterLock))
			{
				foreach (var pair in this.items)
				{
					DisposeItem(pair.Key, pair.Value);
				}

				// Cleared after every item is disposed; changing the dictionary during the foreach
				// would throw.
				this.items.Clear();
			}
		}

		/// <summary>
		/// Removes and disposes all items and releases the lock.
		/// </summary>
		/// <seealso cref="Reset" />
		/// <remarks>
		/// If method is overridden by derived class, the implementation should call <c>base.Dispose()</c>.
		/// </remarks>
		public virtual void Dispose()
		{
			Reset();
			// Reset must come first because it needs the lock that is disposed here.
			this.readerWriterLock.Dispose();
		}
	}
}

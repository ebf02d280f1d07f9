/*
 * Provides one exclusive lock per key. The lock object is created on first use and dropped once no
 * caller holds it or waits on it. Acquire counts the caller under the dictionary lock before
 * blocking on the key's monitor. Disposing the returned object exits the monitor and drops the
 * count.
 */
namespace Storage.Server.Services.Impl.Emails {
	internal sealed class KeyedLock<TKey> {
		private readonly Dictionary<TKey, Entry> _entries = new();

		public IDisposable Acquire(TKey key) {
			Entry? entry;

			lock (_entries) {
				if (!_entries.TryGetValue(key, out entry)) {
					entry = new Entry();
					_entries.Add(key, entry);
				}

				// Counted before waiting, so a concurrent release cannot remove the entry while
				// this caller is still queued on it.
				entry.ReferenceCount++;
			}

			try {
				Monitor.Enter(entry.SyncRoot);
			}
			catch {
				RemoveReference(key, entry);
				throw;
			}

			return new Releaser(this, key, entry);
		}

		private void Release(TKey key, Entry entry) {
			Monitor.Exit(entry.SyncRoot);
			RemoveReference(key, entry);
		}

		private void RemoveReference(TKey key, Entry entry) {
			lock (_entries) {
				entry.ReferenceCount--;
				if (entry.ReferenceCount == 0) {
					_entries.Remove(key);
				}
			}
		}

		private sealed class Entry {
			public object SyncRoot { get; } = new();

			public int ReferenceCount { get; set; }
		}

		private sealed class Releaser : IDisposable {
			private readonly KeyedLock<TKey> _owner;
			private readonly TKey _key;
			private Entry? _entry;

			public Releaser(KeyedLock<TKey> owner, TKey key, Entry entry) {
				_owner = owner;
				_key = key;
				_entry = entry;
			}

			public void Dispose() {
				// The exchange turns a second Dispose into a no-op. Dispose must run on the thread
				// that called Acquire, because Monitor.Exit requires the owning thread.
				var entry = Interlocked.Exchange(ref _entry, null);
				if (entry != null) {
					_owner.Release(_key, entry);
				}
			}
		}
	}
}

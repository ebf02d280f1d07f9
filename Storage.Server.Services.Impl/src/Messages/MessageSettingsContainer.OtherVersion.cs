/*
 * Keeps message settings by key in a concurrent dictionary, so one instance can be shared across
 * threads. Reading with a null or empty key, or with a key that is absent, returns null; setting
 * adds the entry or replaces it.
 */
using System.Collections.Concurrent;
using Storage.Server.Common;

namespace Storage.Server.Services.Impl.Messages
{
	internal class MessageSettingsContainer
	{
		private readonly ConcurrentDictionary<string, MessageSettingsData> _dictionary;

		internal MessageSettingsContainer()
		{
			_dictionary = new ConcurrentDictionary<string, MessageSettingsData>();
		}

		internal void Clear()
		{
			_dictionary.Clear();
		}

		internal void Delete(string key)
		{
			_dictionary.TryRemove(key, out _);
		}

		internal MessageSettingsData this[string key]
		{
			get
			{
				if (string.IsNullOrEmpty(key))
				{
					return null;
				}

				if (_dictionary.TryGetValue(key, out var data))
				{
					return data;
				}

				return null;
			}

			set { _dictionary[key] = value; }
		}
	}
}

/*
 * Caches message settings from the repository in a default container, in one container per
 * language and in one container per host. Init loads every row once. A lock-guarded _isInitStart
 * flag lets only one caller run the load, and readers wait in GetContainer until _isInit is set,
 * calling Init again if an earlier attempt failed. A cache miss falls through to TryLoad, which
 * reads the key from the repository and stores the match in the requested container. Language
 * lookups also fall back to the default container, and Add and Delete write through to the
 * repository while keeping the default container aligned with the CultureConst.Default language.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Dal.Messages;

namespace Storage.Server.Services.Impl.Messages
{
	public sealed class MessageSettingsService : IMessageSettingsService
	{
		private readonly IMessageSettingsRepository _messageSettingsRepository;
		private bool _isInit;
		private bool _isInitStart;
		private readonly object _sync = new object();
		private readonly MessageSettingsContainer _default = new MessageSettingsContainer();
		private readonly Dictionary<string, MessageSettingsContainer> _dictLangSettings = new Dictionary<string, MessageSettingsContainer>();
		private readonly Dictionary<string, MessageSettingsContainer> _dictHostSettings = new Dictionary<string, MessageSettingsContainer>();

		public MessageSettingsService(IMessageSettingsRepository messageSettingsRepository)
		{
			_messageSettingsRepository = messageSettingsRepository;
			// Loading runs on another thread and the constructor waits at most 1000 ms; if loading
			// takes longer, the first reader waits in GetContainer instead.
			Task.Factory.StartNew(Init).Wait(1000);
		}

		/// <summary>
		/// Refresh Message Settings
		/// </summary>
		public void Refresh()
		{
			lock (_sync)
			{
				// Clearing _isInitStart lets the Init call below reload, and clearing _isInit
				// makes readers wait until that reload completes.
				_isInitStart = false;
			}
			_isInit = false;
			_default.Clear();

			foreach (var containers in _dictLangSettings)
			{
				containers.Value.Clear();
			}

			// Host containers are kept, and the reload overwrites their entries with the rows read
			// again.
			_dictLangSettings.Clear();

			Init();
		}

		private void Init()
		{
			// The unlocked test avoids the lock while a load is running; the locked test ensures
			// only one caller claims the load.
			if (_isInitStart)
			{
				return;
			}

			lock (_sync)
			{
				if (_isInitStart)
				{
					return;
				}
				_isInitStart = true;
			}



			try
			{
				// ToArray reads the repository once, so all three passes walk the same rows.
				var all = _messageSettingsRepository
					.GetAll().ToArray();

				foreach (var item in all
					.Where(x => !string.IsNullOrWhiteSpace(x.Lang)))
				{
					var lang = item.Lang;
					var lc = GetContainerInit(lang);
					var key = item.Key;
					lc[key] = item;
					// Rows in the CultureConst.Default language are also put in the default
					// container, so lookups with no language find them.
					if (IsDefault(lang))
					{
						GetContainerInit(string.Empty)[key] = item;
					}
				}

				// A row with both a language and a host is placed in both kinds of container.
				foreach (var item in all.Where(x => !string.IsNullOrWhiteSpace(x.Host)))
				{
					var host = item.Host;
					GetHostContainerInit(host)[item.Key] = item;
				}

				// Rows with null or empty Lang go to _default, and because this pass runs last
				// they replace a Default-language row with the same key there.
				foreach (var item in all.Where(x => string.IsNullOrWhiteSpace(x.Lang) && string.IsNullOrWhiteSpace(x.Host)))
				{
					var lang = item.Lang;
					var lc = GetContainerInit(lang);
					lc[item.Key] = item;
				}
			}
			catch
			{
				// Allow a later Init call to load again.
				_isInitStart = false;
				throw;
			}

			_isInit = true;
			// _isInit is set only on success; on failure _isInitStart is reset so Init can run again.
			_isInitStart = false;
		}

		private static bool IsDefault(string lang)
		{
			// The comparison ignores case, so "EN" and "en" match alike.
			return string.Equals(lang, CultureConst.Default, StringComparison.OrdinalIgnoreCase);
		}

		private MessageSettingsContainer GetContainerInit(string lang)
		{
			// No language maps to the shared _default container, not to an entry in
			// _dictLangSettings.
			if (string.IsNullOrEmpty(lang))
			{
				return _default;
			}

			// Both Init and readers can create containers, and Dictionary is not thread-safe, so
			// creation is locked.
			lock (_dictLangSettings)
			{
				if (_dictLangSettings.TryGetValue(lang, out var container))
				{
					return container;
				}


				var lc = new MessageSettingsContainer();
				_dictLangSettings[lang] = lc;
				return lc;
			}
		}

		private MessageSettingsContainer GetHostContainerInit(string host)
		{
			lock (_dictHostSettings)
			{
				if (_dictHostSettings.TryGetValue(host, out var container))
				{
					return container;
				}


				var lc = new MessageSettingsContainer();
				_dictHostSettings[host] = lc;
				return lc;
			}
		}

		private MessageSettingsContainer GetContainer(string lang)
		{
			int cntr = 0;
			// The loop polls every 20 ms and retries Init each time; on the 1001st pass, after
			// about 20 s of sleeping, it throws an InternalServerError ApiException.
			while (!_isInit)
			{
				cntr++;
				Thread.Sleep(20);
				Init();
				if (cntr > 1000)
				{
					throw new ApiException(ApiStatusCode.InternalServerError, "Can not init settings");
				}
			}

			return GetContainerInit(lang);
		}

		private MessageSettingsContainer GetHostContainer(string host)
		{
			// This loop has no retry limit and waits 100 ms between tries.
			while (!_isInit)
			{
				Thread.Sleep(100);
				Init();
			}

			return GetHostContainerInit(host);
		}

		/// <summary>
		/// GetByKey
		/// </summary>
		/// <param name="key"></param>
		/// <param name="lang"></param>
		/// <param name="def"></param>
		/// <returns></returns>
		public string GetByKey(string key, string lang, string def = null)
		{
			var data = GetData(key, lang);
			var val = data?.Value;

			// Blank values count as missing, so def is returned.
			if (string.IsNullOrWhiteSpace(val))
			{
				return def;
			}

			return val;
		}

		/// <summary>
		/// GetByHost
		/// </summary>
		/// <param name="key"></param>
		/// <param name="host"></param>
		/// <param name="def"></param>
		/// <returns></returns>
		public string GetByHost(string key, string host, string def = null)
		{
			var data = GetHostContainer(host)[key];

			if (!string.IsNullOrWhiteSpace(data?.Value))
			{
				return data.Value;
			}

			return def;
		}

		private MessageSettingsData GetData(string key, string lang)
		{
			// A whitespace-only language is treated as no language.
			var lc = string.IsNullOrWhiteSpace(lang) ? string.Empty : lang;
			MessageSettingsContainer msgSettings = GetContainer(lc);
			// Example: key "k" with lang "fr" misses both the "fr" cache and the repository, so
			// the default container is tried; a hit there is copied into "fr" so the next lookup
			// hits directly.
			var data = msgSettings[key] ?? TryLoad(key, lc, msgSettings);

			if (data != null || string.IsNullOrWhiteSpace(lc))
			{
				return data;
			}

			//go default
			MessageSettingsContainer defLang = GetContainer(string.Empty);
			data = defLang[key] ?? TryLoad(key, string.Empty, defLang);

			if (data != null)
			{
				msgSettings[key] = data;
			}

			return data;
			
		}

		/// <summary>
		/// Delete
		/// </summary>
		/// <param name="key"></param>
		/// <param name="lang"></param>
		public void Delete(string key, string lang)
		{
			GetContainer(lang).Delete(key);
			_messageSettingsRepository.Delete(key, lang);
			// Removing the no-language row lets a Default-language row for the key, from its
			// container or the repository, take its place in the default container.
			if (string.IsNullOrWhiteSpace(lang))
			{
				var parent = GetContainer(string.Empty);
				var cCntr = GetContainerInit(CultureConst.Default);
				var mData = cCntr[key] ?? TryLoad(key, CultureConst.Default, cCntr);
				if (mData != null)
				{
					parent[key] = mData;
				}
			}
			else if (IsDefault(lang))
			{
				// Only an entry that came from the Default language is removed, so a no-language
				// row in the default container stays.
				var parent = GetContainer(string.Empty);
				var mData = parent[key];
				if (mData != null && IsDefault(mData.Lang))
				{
					parent.Delete(key);
				}
			}
		}

		/// <summary>
		/// GetByKey
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public string GetByKey(string key)
		{
			// A null language resolves to the default container.
			var settings = GetContainer(null);
			var data = settings[key];

			if (data == null)
			{
				data = TryLoad(key, string.Empty, settings);
			}

			// Blank values are returned as they are, unlike the language overload.
			return data?.Value;
		}

		/// <summary>
		/// GetDefault
		/// </summary>
		/// <param name="key"></param>
		/// <param name="def"></param>
		/// <param name="lang"></param>
		/// <returns></returns>
		public string GetDefault(string key, string def, string lang = null)
		{
			// GetByKey already turns missing or blank values into null, so def covers both cases.
			return GetByKey(key, lang) ?? def;
		}

		/// <summary>
		/// GetByKeys
		/// </summary>
		/// <param name="keys"></param>
		/// <returns></returns>
		public List<MessageSettingsData> GetByKeys(IEnumerable<string> keys)
		{
			return _messageSettingsRepository.Get(keys);
		}

		private MessageSettingsData TryLoad(string key, string lang, MessageSettingsContainer messageSettingsContainer)
		{
			// Lang is compared with ordinal, case-sensitive equality, so a row with null Lang does
			// not match an empty lang.
			MessageSettingsData data = _messageSettingsRepository
				.Get(key)?
				.FirstOrDefault(x => x.Lang == lang);

			if (data != null)
			{
				messageSettingsContainer[key] = data;
			}

			return data;
		}

		/// <summary>
		/// Add
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <param name="lang"></param>
		public void Add(string key, string value, string lang)
		{
			// A new record is built only when GetData, including its default fallback, finds
			// nothing for key and lang.
			var data = GetData(key, lang)
				??
				new MessageSettingsData
				{
					Value = value,
					Key = key,
					Lang = lang
				};
			MessageSettingsContainer msgSettings = GetContainer(lang);

			_messageSettingsRepository.Save(data);
			msgSettings[key] = data;
			if (IsDefault(lang))
			{
				var parent = GetContainer(string.Empty);
				var mData = parent[key];

				// A Default-language write replaces the default container's entry only when there
				// is none or it came from the Default language, so a no-language row is kept.
				if (mData == null || IsDefault(mData.Lang))
				{
					parent[key] = data;
				}
			}
		}
	}
}

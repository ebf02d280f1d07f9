/*
 * Caches message settings from a repository, grouped by language and by host, and answers lookups
 * with fallbacks. The constructor starts Init on a background task. GetContainer and
 * GetHostContainer, which the public methods reach through their own lookup, write and delete
 * paths, wait on the init signal and rethrow any captured init failure before returning a cache.
 * Language lookups walk a culture fallback chain, load from the repository on a cache miss, and
 * copy a hit into the first language's container. Add and Delete update the repository and the
 * language container, and keep the default container in step with the default culture.
 */
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Messages;
using Storage.Server.Common.Exceptions;

namespace Storage.Server.Services.Impl.Messages;

/// <summary>
/// Message settings.
/// </summary>
public sealed class MessageSettingsService : IMessageSettingsService, IDisposable
{
    /// <summary>
    /// Init signal.
    /// </summary>
    private readonly ManualResetEventSlim _isInitLock = new(false);

    private readonly IMessageSettingsRepository _messageSettingsRepository;

    private readonly ILogger _logger;

    /// <summary>
    /// Default container.
    /// </summary>
    private readonly MessageSettingsContainer _default = new();

    /// <summary>
    /// Lang containers.
    /// </summary>
    private readonly Dictionary<string, MessageSettingsContainer> _dictLangSettings = new();

    /// <summary>
    /// Host containers.
    /// </summary>
    private readonly Dictionary<string, MessageSettingsContainer> _dictHostSettings = new();

    private bool _isInit;

    /// <summary>
    /// Set by Init when loading throws; ThrowIfInitFailed rethrows it on each later access.
    /// </summary>
    private Exception? _initFailure;

    public MessageSettingsService(
        IMessageSettingsRepository messageSettingsRepository,
        ILoggerFactory loggerFactory)
    {
        _messageSettingsRepository = messageSettingsRepository;
        _logger = loggerFactory.CreateLogger<MessageSettingsService>();
        _isInit = false;
        // Keeps readers blocked until Init sets the signal, which it does on success and on
        // failure.
        _isInitLock.Reset();
        // Init runs off the constructor's thread, so the service exists before its caches are
        // filled.
        Task.Run(Init);
    }

    private void Init()
    {
        try
        {
            InitCore();
        }
        catch (Exception ex)
        {
            // Stored before Set so a reader woken by the signal sees the failure and rethrows it
            // instead of using half-filled caches.
            _initFailure = ex;
            _logger.LogError(ex, "Message settings initialization failed");
            _isInitLock.Set();
            throw;
        }
    }

    private void InitCore()
    {
        // Materialized once because the three passes below each enumerate it.
        MessageSettingsData[] allSettings = _messageSettingsRepository.GetAll().ToArray();

        // Rows with a language go to that language's container; default-culture rows are also
        // copied into the default container.
        foreach (MessageSettingsData x in allSettings.Where(x => !string.IsNullOrWhiteSpace(x.Lang)))
        {
            string lang = x.Lang!;

            MessageSettingsContainer langContainer = GetContainerInit(lang);
            string key = x.Key!;
            langContainer[key] = x;

            if (IsDefault(lang))
                GetContainerInit(string.Empty)[key] = x;
        }

        // Rows with a host go to a host container regardless of language, so a row with both lands
        // in both.
        foreach (MessageSettingsData x in allSettings.Where(x => !string.IsNullOrWhiteSpace(x.Host)))
        {
            string host = x.Host!;
            GetHostContainerInit(host)[x.Key!] = x;
        }

        // Rows with neither language nor host fill the default container; this pass runs last, so
        // they replace default-culture copies made in the first pass.
        foreach (MessageSettingsData x in allSettings.Where(x => string.IsNullOrWhiteSpace(x.Lang)
                                                                 && string.IsNullOrWhiteSpace(x.Host)))
        {
            string lang = x.Lang!;
            GetContainerInit(lang)[x.Key!] = x;
        }

        _isInit = true;
        _isInitLock.Set();
    }

    private static bool IsDefault(string? lang)
    {
        return string.Equals(lang, CultureConst.Default, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameLang(string? first, string? second)
    {
        // Null and empty compare equal and case is ignored, so "EN" matches "en".
        return string.Equals(first ?? string.Empty, second ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    private MessageSettingsContainer GetContainerInit(string? lang)
    {
        // The default container is kept outside the dictionary and is returned for null or empty
        // languages.
        if (string.IsNullOrEmpty(lang))
            return _default;

        // Lookup and insert share the lock because Dictionary is not thread-safe; containers are
        // created on first use and never removed.
        lock (_dictLangSettings)
        {
            if (_dictLangSettings.TryGetValue(lang, out MessageSettingsContainer? messageSettingsContainer))
                return messageSettingsContainer;

            messageSettingsContainer = new MessageSettingsContainer();
            _dictLangSettings[lang] = messageSettingsContainer;
            return messageSettingsContainer;
        }
    }

    private MessageSettingsContainer GetHostContainerInit(string host)
    {
        lock (_dictHostSettings)
        {
            if (_dictHostSettings.TryGetValue(host, out MessageSettingsContainer? messageSettingsContainer))
                return messageSettingsContainer;

            messageSettingsContainer = new MessageSettingsContainer();
            _dictHostSettings[host] = messageSettingsContainer;
            return messageSettingsContainer;
        }
    }

    private MessageSettingsContainer GetContainer(string? lang)
    {
        if (!_isInit)
        {
            // Waits at most 20 seconds; a timeout becomes an ApiException with an internal server
            // error status.
            bool isInit = _isInitLock.Wait(20000);
            if (!isInit)
                throw new ApiException(ApiStatusCode.InternalServerError, "Can not init settings");
        }

        // A failed Init still sets the signal, so the wait succeeds; this rethrow keeps the
        // original stack trace.
        ThrowIfInitFailed();
        return GetContainerInit(lang);
    }

    private MessageSettingsContainer GetHostContainer(string host)
    {
        // Unlike GetContainer, this wait has no timeout.
        if (!_isInit)
            _isInitLock.Wait();

        ThrowIfInitFailed();
        return GetHostContainerInit(host);
    }

    private void ThrowIfInitFailed()
    {
        if (_initFailure != null)
            ExceptionDispatchInfo.Capture(_initFailure).Throw();
    }

    /// <inheritdoc />
    public string? GetByKey(
        string key,
        string? lang,
        string? def = null)
    {
        string? data = GetData(key, lang)?.Value;
        if (string.IsNullOrWhiteSpace(data))
            return def;

        return data?.ToString();
    }

    /// <inheritdoc />
    public string? GetByHost(
        string key,
        string host,
        string? def = null)
    {
        MessageSettingsData? data = GetHostContainer(host)[key];
        // Blank values fall back to def; a host miss does not load from the repository.
        if (!string.IsNullOrWhiteSpace(data?.Value))
            return data.Value;

        return def;
    }

    /// <summary>
    /// Get value.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <param name="lang">Lang.</param>
    /// <returns>Value.</returns>
    private MessageSettingsData? GetData(string key, string? lang)
    {
        // Entries are tried in order; the first entry's container also caches values found further
        // along the chain.
        IReadOnlyList<string?> langChain = lang.GetCultureFallbackChain();
        MessageSettingsContainer defaultCache = GetContainer(langChain[0]);

        foreach (string? fallbackLang in langChain)
        {
            MessageSettingsContainer messageSettingsContainer = GetContainer(fallbackLang);
            // On a miss, TryLoad reads the repository row whose Lang equals fallbackLang and
            // caches it in that container.
            MessageSettingsData? data = messageSettingsContainer[key] ?? TryLoad(key, fallbackLang, messageSettingsContainer);
            if (data is null)
                continue;

            // A hit in a later entry is copied into the first entry's container, so the next
            // lookup for that language stops at step one.
            if (!ReferenceEquals(messageSettingsContainer, defaultCache))
                defaultCache[key] = data;

            return data;
        }

        return null;
    }

    /// <inheritdoc />
    public void Delete(string key, string? lang)
    {
        GetContainer(lang).Delete(key);
        _messageSettingsRepository.Delete(key, lang!);

        // Deleting the languageless row empties the default container for the key, so it is
        // refilled from the default culture's row if one is cached or stored.
        if (string.IsNullOrWhiteSpace(lang))
        {
            MessageSettingsContainer defaultContainer = GetContainer(string.Empty);
            MessageSettingsContainer defLangContainer = GetContainerInit(CultureConst.Default);

            MessageSettingsData? defData = defLangContainer[key] ?? TryLoad(key, CultureConst.Default, defLangContainer);
            if (defData != null)
                defaultContainer[key] = defData;
        }
        else if (IsDefault(lang))
        {
            // The default container's copy is removed only when it came from the default culture,
            // so a languageless row stays.
            MessageSettingsContainer defaultContainer = GetContainer(string.Empty);
            MessageSettingsData? cachedData = defaultContainer[key];
            if (cachedData != null && IsDefault(cachedData.Lang))
                defaultContainer.Delete(key);
        }
    }

    /// <inheritdoc />
    public string? GetByKey(string key)
    {
        MessageSettingsContainer container = GetContainer(null);
        MessageSettingsData? data = container[key] ?? TryLoad(key, string.Empty, container);
        return data?.Value;
    }

    /// <inheritdoc />
    public string? GetDefault(string key, string? def, string? lang = null)
    {
        // GetByKey already returns null for blank values, so def covers both missing and blank.
        return GetByKey(key, lang) ?? def;
    }

    /// <summary>
    /// Try load from DB.
    /// </summary>
    /// <param name="key">Key.</param>
    /// <param name="lang">Lang.</param>
    /// <param name="messageSettingsContainer">Message settings container.</param>
    /// <returns>Settings.</returns>
    private MessageSettingsData? TryLoad(string key, string? lang, MessageSettingsContainer messageSettingsContainer)
    {
        // Only the first row whose Lang matches exactly and case-sensitively is taken; a null
        // result from Get yields null.
        MessageSettingsData? data = _messageSettingsRepository.Get(key)
            ?.FirstOrDefault(x => x.Lang == lang);

        if (data != null)
            messageSettingsContainer[key] = data;

        return data;
    }

    /// <inheritdoc />
    public void Add(string key, string? value, string? lang)
    {
        MessageSettingsContainer messageSettingsContainer = GetContainer(lang);
        // A null lang is looked up in the repository as the empty string.
        MessageSettingsData? data = messageSettingsContainer[key] ?? TryLoad(key, lang ?? string.Empty, messageSettingsContainer);

        // A row for another language, such as a fallback copy cached by GetData, is not reused; a
        // new row for this language is created.
        if (data is null || !IsSameLang(data.Lang, lang))
            data = new MessageSettingsData { Key = key, Lang = lang };

        data.Value = value;
        // Saved before caching, so a repository failure leaves the cache unchanged.
        _messageSettingsRepository.Save(data);
        messageSettingsContainer[key] = data;

        // A default-culture write also updates the default container unless it holds a row from
        // another language, such as a languageless row.
        if (IsDefault(lang))
        {
            MessageSettingsContainer defContainer = GetContainer(string.Empty);
            MessageSettingsData? defaultData = defContainer[key];
            if (defaultData is null || IsDefault(defaultData.Lang))
                defContainer[key] = data;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _isInitLock?.Dispose();
    }
}

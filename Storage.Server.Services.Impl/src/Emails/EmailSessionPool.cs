/*
 * Hands out one email session per key, either a user mailbox ("email-{id}") or a customer
 * ("customer-{id}"), and lets only one caller hold a given key at a time through a
 * SemaphoreSlim(1,1) lease. GetSessionAsync first takes the lease, then either removes an idle
 * session from the MemoryCache or builds a new one from the repositories, records it in _leased,
 * and optionally opens IMAP/SMTP connections. The caller must later pass the same object to
 * Release, which either puts it back in the cache or disposes it if it is past its lifetime, and
 * then frees the lease. A session that leaves the cache by expiry or capacity is disposed by the
 * eviction callback, while an explicit Remove leaves it alive for the caller who took it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// ïóë ñåíòðàëèçîâàííî ðàáîòàåò ñ IMAP/SMTP ñîåäèíåíèÿìè.
/// Êëþ÷ ñåññèè = ÿùèê + áëîêèðîâêà (lease): íà ÿùèê â ëþáîé ìîìåíò òîëüêî îäèí âëàäåëåö,
/// äðóãèå çàïðîñû æäóò, à íå îòêðûâàþò íîâîå ñîåäèíåíèå.
/// Öåíòðàëèçîâàííîå ñîçäàíèå ñîåäèíåíèé ôîðìèðóåò îäèí îáùèé IImapConnectionProvider ñ ëîêèíãîì ïî ïî÷òîâîìó ÿùèêó.
/// </summary>
public sealed class EmailSessionPool : IDisposable
{
    /// <summary>
    /// Times are in seconds. SizeLimit counts entries, because every entry is stored with size 1,
    /// so by default at most 100 idle sessions are cached.
    /// </summary>
    private const int DefaultAbsoluteExpiration = 300;
    private const int DefaultExpirationScanFrequency = 5;
    private const int DefaultSizeLimit = 100;

    /// <summary>Ñêîëüêî ìàêñèìóì æäàòü îñâîáîæäåíèÿ çàíÿòîé ñåññèè.</summary>
    private const int DefaultLeaseWaitTimeout = 60;

    /// <summary>Âðåìÿ æèçíè ñåññèè</summary>
    private readonly MemoryCache _cache;

    /// <summary>
    /// Measured from the session's CreatedAt, not from its last use. Sessions without a mailbox
    /// record get five times this value in ReturnToCache.
    /// </summary>
    private readonly TimeSpan _absoluteExpiration;
    private readonly TimeSpan _leaseWaitTimeout;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly ISaslMechanismProvider _saslMechanismProvider;
    private readonly IImapConnectionProvider _imapConnectionProvider;
    private readonly ISmtpConnectionProvider _smtpConnectionProvider;
    private readonly ISystemClock _clock;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>Áëîêèðîâêè ïî êëþ÷ó ñåññèè (SemaphoreSlim ñ åìêîñòüþ 1)</summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _leases = new();

    /// <summary>Âëàäåëåö êàæäîé ëåéñîâàííîé ñåññèè: òîò æå îáúåêò EmailSession</summary>
    private readonly ConcurrentDictionary<string, EmailSession> _leased = new();

    /// <summary>
    /// All four settings are read from the "EmailSendingSessionPool" section and fall back to the
    /// constants above when absent.
    /// </summary>
    public EmailSessionPool(
        Microsoft.Extensions.Logging.ILogger<EmailSessionPool> logger,
        IUserEmailRepository userEmailRepository,
        IEmailNotifyService emailNotifyService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ISaslMechanismProvider saslMechanismProvider,
        ISystemClock clock,
        IEmailFolderRepository emailFolderRepository,
        IImapConnectionProvider imapConnectionProvider,
        ISmtpConnectionProvider smtpConnectionProvider)
    {
        _logger = logger;
        _userEmailRepository = userEmailRepository;
        _emailNotifyService = emailNotifyService;
        _saslMechanismProvider = saslMechanismProvider;
        _clock = clock;
        _emailFolderRepository = emailFolderRepository;
        _imapConnectionProvider = imapConnectionProvider;
        _smtpConnectionProvider = smtpConnectionProvider;

        int absoluteSeconds = configuration.GetValue("EmailSendingSessionPool:AbsoluteExpiration", DefaultAbsoluteExpiration);
        int scanFrequencySeconds = configuration.GetValue("EmailSendingSessionPool:ExpirationScanFrequency", DefaultExpirationScanFrequency);
        int sizeLimit = configuration.GetValue("EmailSendingSessionPool:SizeLimit", DefaultSizeLimit);
        int leaseWaitTimeout = configuration.GetValue("EmailSendingSessionPool:LeaseWaitTimeout", DefaultLeaseWaitTimeout);

        // Only the lease timeout is clamped. A configured 0 or negative value becomes 1 second, so
        // WaitAsync is never given zero or an infinite wait.
        _leaseWaitTimeout = TimeSpan.FromSeconds(Math.Max(1, leaseWaitTimeout));
        _absoluteExpiration = TimeSpan.FromSeconds(absoluteSeconds);
        var cacheOptions = new MemoryCacheOptions
        {
            ExpirationScanFrequency = TimeSpan.FromSeconds(scanFrequencySeconds),
            SizeLimit = sizeLimit
        };
        // The pool owns this cache instance and disposes it in Dispose.
        _cache = new MemoryCache(cacheOptions);
    }

    /// <summary>
    /// Must be called once for each non-null session returned by GetSessionAsync; a null session is
    /// ignored.
    /// </summary>
    public void Release(EmailSession session)
    {
        if (session == null)
            return;
        
        // The pair overload removes the entry only when the stored value equals this session. A
        // second Release of the same session, or of a session that was never leased, therefore
        // only logs and does not release a semaphore now held by another caller.
        if (!_leased.TryRemove(new KeyValuePair<string, EmailSession>(session.Key, session)))
        {
            _logger.LogWarning("Session {Key} is released but not leased", session.Key);
            return;
        }

        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
            _logger.LogDebug("Session {Key} released", session.Key);
        try
        {
            // The finally block frees the lease even if caching or closing throws, so waiters on
            // this key are not stuck until their timeout.
            ReturnToCache(session);
        }
        finally
        {
            ReleaseLease(session.Key);
        }
    }

    /// <summary>
    /// Returns the session without opening any connection.
    /// </summary>
    public Task<EmailSession> GetSessionByUserEmailAsync(long userEmailId, ISessionContext dbContext, CancellationToken cancellationToken = default)
        => GetSessionByUserEmailAsync(userEmailId, dbContext, EmailSessionConnections.None, cancellationToken);

    /// <summary>
    /// The key prefix keeps mailbox ids and customer ids apart: mailbox 5 and customer 5 map to
    /// different sessions and different leases.
    /// </summary>
    public Task<EmailSession> GetSessionByUserEmailAsync(long userEmailId, ISessionContext dbContext,
        EmailSessionConnections connections, CancellationToken cancellationToken = default)
        => GetSessionAsync($"email-{userEmailId}", key => CreateUserEmailSession(key, userEmailId, dbContext), connections, cancellationToken);

    public Task<EmailSession> GetSessionByCustomerAsync(int customerId, ISessionContext dbContext, CancellationToken cancellationToken = default)
        => GetSessionByCustomerAsync(customerId, dbContext, EmailSessionConnections.None, cancellationToken);

    public Task<EmailSession> GetSessionByCustomerAsync(int customerId, ISessionContext dbContext,
        EmailSessionConnections connections, CancellationToken cancellationToken = default)
        => GetSessionAsync($"customer-{customerId}", key => CreateCustomerSession(key, customerId), connections, cancellationToken);

    /// <summary>
    /// Compact(1.0) evicts every cached entry with a reason other than Removed, so OnSessionEvicted
    /// disposes those idle sessions. Sessions currently leased are not in the cache and are not
    /// touched here.
    /// </summary>
    public void Dispose()
    {
        _cache.Compact(1.0);
        _cache.Dispose();
        foreach (var lease in _leases.Values)
            lease.Dispose();
    }
    
    /// <summary>
    /// AcquireLeaseAsync runs outside the try block: if it throws (timeout or cancellation), no
    /// lease was taken and none is released. Failures while finding or creating a session are
    /// logged and produce a null result rather than an exception.
    /// </summary>
    private async Task<EmailSession> GetSessionAsync(string key, Func<string, EmailSession> create,
        EmailSessionConnections connections, CancellationToken ct)
    {
        await AcquireLeaseAsync(key, ct).ConfigureAwait(false);
        EmailSession session = null;
        try
        {
            // A null value stored under the key is handled like a miss, so a new session is
            // created.
            if (_cache.TryGetValue(key, out session) && session != null)
            {
                // Removing the entry fires OnSessionEvicted with reason Removed, which does not
                // dispose the session, so the caller receives a live object.
                _cache.Remove(key);
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                    _logger.LogDebug(
                        "Session {Key} taken from cache (created {CreatedAt:O}, imap={ImapStatus}, smtp={SmtpStatus})",
                        key, session.CreatedAt, session.Imap?.Status.ToString() ?? "none",
                        session.Smtp?.Status.ToString() ?? "none");
            }
            else
            {
                // Any exception thrown here, including from the repositories, is caught below and
                // leaves session null.
                session = create(key);
                if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    _logger.LogInformation(
                        "Session {Key} created: account={HasAccount}, imapReady={ImapReady}, smtpReady={SmtpReady}, sasl={HasSasl}",
                        key, session?.UserEmailHolder != null, session?.ImapReady, session?.SmtpReady,
                        session?.Sasl != null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting session {Key}", key);
        }
        finally
        {
            // Without a session, the lease is freed at once so the next caller is not blocked.
            // With a session, the key is recorded as leased so that Release will accept it.
            if (session == null)
                ReleaseLease(key);
            else
                _leased[key] = session;
        }

        // A null session is returned without connecting. The caller must check for null, because
        // creation failures surface only this way.
        if (session == null || connections == EmailSessionConnections.None)
            return session;

        // Óæå âçÿòà â àðåíäó: îøèáêó ñîåäèíåíèÿ ïóáëèêóåì, à íå ñêëàäûâàåì ñåññèþ â êýø.
        try
        {
            // Connection failures other than cancellation are already turned into status objects
            // inside ConnectImapAsync and ConnectSmtpAsync. What reaches the catch block is mainly
            // cancellation or errors outside those try blocks.
            await EnsureConnectionsAsync(session, connections, ct).ConfigureAwait(false);
        }
        catch
        {
            // The session is returned to the pool and its lease freed before rethrowing, so a
            // failed call leaves neither a dangling lease nor a lost session.
            Release(session);
            throw;
        }
        return session;
    }

    /// <summary>
    /// Äîâîäèò óæå óïðàâëÿåìóþ ñåññèþ äî íóæíîãî ñîñòîÿíèÿ ñîåäèíåíèé. IMAP-ïàïêè, ØÏ è SMTP-ñîîòâåòñòâèÿ ñáðàñûâàþòñÿ
    /// òîëüêî êîãäà ïåðåðàáàòûâàåòñÿ ÈÌÅÍÍÎ IMAP-ñîåäèíåíèå ñåññèè. Íå ñîçäà¸ò ñåññèè è íå êëàäåò å¸ â êýø.
    /// Ïðåäïîëàãàåò, ÷òî ñåññèÿ îõâà÷åíà àðåíäîé (ïóë Release-èò å¸ â GetSessionAsync).
    /// </summary>
    public async Task EnsureConnectionsAsync(EmailSession session, EmailSessionConnections connections, CancellationToken cancellationToken = default)
    {
        // Public, but it mutates the session's connections, so the caller is expected to hold the
        // lease on it.
        ArgumentNullException.ThrowIfNull(session);
        // A session built for a missing mailbox record, or for a customer with no sending mailbox,
        // has no holder, and this method leaves it unchanged.
        if (session.UserEmailHolder == null)
            return; // íå ÿùèêîâàÿ ñåññèÿ: ñîåäèíåíèÿ îáúÿñíÿþòñÿ åå Sasl/ServerKey.

        // A connection stored with a non-Ok status, such as NotConfigured or ConnectionError,
        // counts as settled and is not retried here. Only a missing connection, or an Ok one whose
        // client is no longer connected, is reopened.
        if (connections.HasFlag(EmailSessionConnections.Imap) && NeedImapConnect(session.Imap))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Session {Key}: opening IMAP ({Reason})", session.Key,
                    session.Imap == null ? "no connection" : "connection lost");
            var imapWatch = System.Diagnostics.Stopwatch.StartNew();
            await ConnectImapAsync(session, cancellationToken).ConfigureAwait(false);
            // session.Imap is non-null here, because every path through ConnectImapAsync that
            // returns normally assigns it.
            LogConnection(session.Key, "IMAP", session.Imap.Status, session.Imap.StatusError, imapWatch.ElapsedMilliseconds);
        }
        else if (connections.HasFlag(EmailSessionConnections.Imap) && _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
            _logger.LogDebug("Session {Key}: IMAP reused (status={Status})", session.Key, session.Imap.Status);

        // SMTP is checked only for null. Any existing SMTP connection, whatever its status or
        // liveness, is reused.
        if (connections.HasFlag(EmailSessionConnections.Smtp) && session.Smtp == null)
        {
            var smtpWatch = System.Diagnostics.Stopwatch.StartNew();
            await ConnectSmtpAsync(session, cancellationToken).ConfigureAwait(false);
            LogConnection(session.Key, "SMTP", session.Smtp.Status, session.Smtp.StatusError, smtpWatch.ElapsedMilliseconds);
        }
        else if (connections.HasFlag(EmailSessionConnections.Smtp) && _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
            _logger.LogDebug("Session {Key}: SMTP reused (status={Status})", session.Key, session.Smtp.Status);
    }

    /// <summary>
    /// Writes an Information entry on success and a Warning with status and error text otherwise; a
    /// null error is logged as "-".
    /// </summary>
    private void LogConnection(string key, string protocol, Contracts.Emails.EmailProtocolConnectionStatus status,
        string error, long elapsedMs)
    {
        if (status == Contracts.Emails.EmailProtocolConnectionStatus.Ok)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Session {Key}: {Protocol} connected in {ElapsedMs} ms", key, protocol, elapsedMs);
        }
        else if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
            _logger.LogWarning("Session {Key}: {Protocol} not connected in {ElapsedMs} ms: status={Status}, error={Error}",
                key, protocol, elapsedMs, status, error ?? "-");
    }
    
    /// <summary>
    /// Examples: null gives true; Ok with a disconnected or null client gives true; Ok and
    /// connected gives false; ConnectionError gives false whatever the client state.
    /// </summary>
    private static bool NeedImapConnect(IImapConnection imap)
    {
        return imap == null || (imap.Status == Contracts.Emails.EmailProtocolConnectionStatus.Ok && imap.Client?.IsConnected != true);
    }

    /// <summary>
    /// Drafts and Sent are cleared and the old connection disposed before reconnecting. If the
    /// provider call is cancelled, the session is left with Imap null, so the next
    /// EnsureConnectionsAsync tries again.
    /// </summary>
    private async Task ConnectImapAsync(EmailSession session, CancellationToken ct)
    {
        // Ïàïêè ïðèâÿçàíû ê ñòàðîìó êëèåíòó çàìåíÿåìîãî IMAP-ñîåäèíåíèÿ, íîâîìó ñîåäèíåíèþ åñòü íå ñ ÷åì/÷åì ðàçðåøàòü.
        session.Drafts = null;
        session.Sent = null;
        (session.Imap as IDisposable)?.Dispose();
        session.Imap = null;

        IImapConnection imap;
        // Sasl is null when FillServerParameters never ran, i.e. the mailbox has no server record.
        if (session.Sasl == null)
        {
            imap = new ImapConnection(Contracts.Emails.EmailProtocolConnectionStatus.NotConfigured,
                "Mail server settings are not configured for the mailbox");
        }
        else
        {
            try
            {
                imap = await _imapConnectionProvider.GetImapConnectionAsync(
                    session.UserEmailHolder.Email, session.Sasl.ImapSaslMechanism, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Session {Key}: IMAP connection failed", session.Key);
                imap = new ImapConnection(Contracts.Emails.EmailProtocolConnectionStatus.ConnectionError,
                    ImapConnection.DescribeError("IMAP connection failed", ex));
            }
        }

        session.Imap = imap;
        // The outcome and the current UTC time are recorded on the mailbox holder, whether the
        // connection succeeded or not.
        session.UserEmailHolder.SetImapSendStatus(imap.Status, Now(), imap.StatusError);
    }

    /// <summary>
    /// Mirrors ConnectImapAsync, but is only reached when Smtp is null, so there is no previous
    /// connection to dispose.
    /// </summary>
    private async Task ConnectSmtpAsync(EmailSession session, CancellationToken ct)
    {
        ISmtpConnection smtp;
        if (session.Sasl == null)
        {
            smtp = new SmtpConnection(Contracts.Emails.EmailProtocolConnectionStatus.NotConfigured,
                "Email server is not configured");
        }
        else
        {
            try
            {
                smtp = await _smtpConnectionProvider.GetSmtpConnectionAsync(
                    session.UserEmailHolder.Email, session.Sasl.SmtpSaslMechanism, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Session {Key}: SMTP connection failed", session.Key);
                smtp = new SmtpConnection(Contracts.Emails.EmailProtocolConnectionStatus.ConnectionError, ex.Message);
            }
        }

        session.Smtp = smtp;
        // Unlike the IMAP path, the error text is not passed to the holder; only status and time
        // are recorded.
        session.UserEmailHolder.SetSmtpStatus(smtp.Status, Now(), null);
    }

    /// <summary>
    /// Each distinct key gets one semaphore that stays in _leases for the pool's lifetime.
    /// Cancellation raises OperationCanceledException from WaitAsync, and running out the wait
    /// raises TimeoutException.
    /// </summary>
    private async Task AcquireLeaseAsync(string key, CancellationToken ct)
    {
        var lease = _leases.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        // Non-blocking fast path: a free lease is taken without awaiting.
        if (lease.Wait(0))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
                _logger.LogDebug("Session {Key} leased", key);
            return;
        }

        if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            _logger.LogInformation("Session {Key} is in use, waiting for release (timeout {Timeout})", key, _leaseWaitTimeout);
        var wait = System.Diagnostics.Stopwatch.StartNew();
        if (await lease.WaitAsync(_leaseWaitTimeout, ct).ConfigureAwait(false))
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Session {Key} leased after waiting {ElapsedMs} ms", key, wait.ElapsedMilliseconds);
            return;
        }

        _logger.LogWarning("Session {Key} is not released within {Timeout}, request skipped", key, _leaseWaitTimeout);
        throw new TimeoutException($"Session {key} is not released within {_leaseWaitTimeout}");
    }

    /// <summary>
    /// An unknown key is ignored. The semaphore's maximum of 1 means an extra Release on a free
    /// lease would throw, which the pair check in Release avoids.
    /// </summary>
    private void ReleaseLease(string key)
    {
        if (_leases.TryGetValue(key, out var lease))
            lease.Release();
    }

    /// <summary>
    /// Example with the default 300 s: a mailbox session created at time T expires at T+300 s; one
    /// without a mailbox holder expires at T+1500 s. The cache entry expires at that same absolute
    /// instant.
    /// </summary>
    private void ReturnToCache(EmailSession session)
    {
        TimeSpan lifetime = session.UserEmailHolder == null
            ? _absoluteExpiration * 5.0
            : _absoluteExpiration;
        DateTime expiration = session.CreatedAt + lifetime;
        // A session already past its lifetime is disposed instead of cached, so the next request
        // builds a fresh one.
        if (expiration < Now())
        {
            CloseSession(session);
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                _logger.LogInformation("Session {Key} expired on release, closed", session.Key);
            return;
        }

        // Size 1 counts against SizeLimit. When the cache is full, entries are evicted with reason
        // Capacity and the callback disposes them.
        var options = new MemoryCacheEntryOptions()
            .SetSize(1)
            .SetPriority(CacheItemPriority.Normal)
            .SetAbsoluteExpiration(expiration)
            .RegisterPostEvictionCallback(OnSessionEvicted);
        _cache.Set(session.Key, session, options);
    }

    /// <summary>
    /// A missing mailbox record or server record still yields a session, with no Sasl. Later
    /// connection attempts then report NotConfigured instead of failing.
    /// </summary>
    private EmailSession CreateUserEmailSession(string key, long userEmailId, ISessionContext dbContext)
    {
        var userEmail = _userEmailRepository.GetById(userEmailId, dbContext);

        var session = new EmailSession(this, userEmailId, 0, key, userEmail, Now());

        if (userEmail?.EmailServer == null)
            return session;

        FillServerParameters(session, userEmail);

        session.EmailFolders = _emailFolderRepository.GetByEmailId(userEmailId, dbContext);
        // If several folders share a type, the last one in the list wins; folders of other types
        // are ignored.
        foreach (var folder in session.EmailFolders)
        {
            switch (folder.Type)
            {
                case EmailFolderType.Sent:
                    session.SentFolderId = folder.Id;
                    break;
                case EmailFolderType.Outbox:
                    session.OutboxFolderId = folder.Id;
                    break;
                case EmailFolderType.Sheduled:
                    session.SheduledFolderId = folder.Id;
                    break;
            }
        }

        return session;
    }

    /// <summary>
    /// Customer sessions carry mailbox id 0 and load no folders. GetSendUser may return no mailbox,
    /// and the session is then created without server parameters.
    /// </summary>
    private EmailSession CreateCustomerSession(string key, int customerId)
    {
        UserEmail userEmail = _emailNotifyService.GetSendUser(customerId);
        EmailSession session = new EmailSession(this, 0, customerId, key, userEmail, Now());
        if (userEmail?.EmailServer != null)
            FillServerParameters(session, userEmail);
        return session;
    }

    /// <summary>
    /// A host counts as ready only with a non-blank name and a positive port. For example, SMTP
    /// host "S" on port 587 gives ServerKey "S-587"; with port 0, ServerKey stays unset.
    /// </summary>
    private void FillServerParameters(EmailSession session, UserEmail userEmail)
    {
        session.Sasl = _saslMechanismProvider.GetSaslMechanisms(userEmail, EmailSaslMechanismType.All);
        session.SmtpReady = !string.IsNullOrWhiteSpace(userEmail.EmailServer.SmtpServer)
                            && userEmail.EmailServer.SmtpPort > 0;
        session.ImapReady = !string.IsNullOrWhiteSpace(userEmail.EmailServer.ImapServer)
                            && userEmail.EmailServer.ImapPort > 0;
        if (session.SmtpReady)
            session.ServerKey = $"{userEmail.EmailServer.SmtpServer}-{userEmail.EmailServer.SmtpPort}";
    }

    /// <summary>
    /// Removed is raised by the Remove call in GetSessionAsync, when a caller takes the session, so
    /// that case must not dispose it. Expired, Capacity and the other reasons mean nobody holds the
    /// session, so it is closed.
    /// </summary>
    private void OnSessionEvicted(object key, object value, EvictionReason reason, object state)
    {
        if (value is EmailSession session)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
            {
                var reasonText = reason switch
                {
                    EvictionReason.Expired => "expired",
                    EvictionReason.Capacity => "cache capacity",
                    EvictionReason.Removed => "removed",
                    _ => reason.ToString()
                };
                _logger.LogInformation("Session {Key} removed from cache by reason: {Reason}", key, reasonText);
            }

            // Ïðè ðó÷íîì óäàëåíèè (Removed) ñåññèþ çàêðûâàåò ýòîò æå êîä, ñðàçó ïîñëå óäàëåíèÿ.
            if (reason != EvictionReason.Removed)
                CloseSession(session);
        }
    }

    /// <summary>
    /// Disposal errors are logged, not rethrown, so neither Release nor the cache's eviction
    /// callback fails because of a broken connection.
    /// </summary>
    private void CloseSession(EmailSession session)
    {
        try
        {
            session.Dispose();
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
                _logger.LogWarning(ex, "Session {Key}: error on close: {Error}", session.Key, ex.Message);
        }
    }

    /// <summary>
    /// Uses the injected clock, the same source that sets CreatedAt, so expiry checks compare like
    /// with like and can be driven by a test clock.
    /// </summary>
    private DateTime Now() => _clock.UtcNow.UtcDateTime;
}

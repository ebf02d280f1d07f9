/*
 * Blocks IMAP logins for a mailbox after repeated authentication failures. Failure counts and
 * block state live in the repository and are copied onto the UserEmail instance passed in.
 * EnsureNotBlocked is checked before connecting, OnFailure records an authentication failure, and
 * OnSuccess clears the record. Repository errors are logged and never reach the caller.
 */
#nullable enable

using System;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Контроллер блокировки IMAP-авторизации почтового ящика после неверных попыток авторизации пользователя.
/// </summary>
internal sealed class ImapAuthFailureTracker
{
    /// <summary>
    /// Passed to the repository as the threshold at which a mailbox becomes blocked.
    /// </summary>
    internal const int MaxFailures = 10;

    private readonly IUserEmailAuthFailureRepository _repository;
    private readonly ILogger _logger;

    /// <summary>
    /// Конструктор.
    /// </summary>
    /// <param name="repository">Репозиторий неудачных попыток авторизации почтовых ящиков.</param>
    /// <param name="logger">Логгер.</param>
    public ImapAuthFailureTracker(IUserEmailAuthFailureRepository repository, ILogger logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Only stored mailboxes (Id above zero) are tracked, and a request can opt out with
    /// SkipAuthTracking.
    /// </summary>
    private static bool IsTracked(UserEmail? email, OpenImapRequest request)
        => email is not null && email.Id > 0 && !request.SkipAuthTracking;

    /// <summary>
    /// Выбрасывает исключение, если пользователь заблокирован после 10 неверных попыток.
    /// </summary>
    public void EnsureNotBlocked(UserEmail? email, OpenImapRequest request)
    {
        if (!IsTracked(email, request))
            return;

        if (email!.ImapAuthBlocked)
            throw new ImapAuthBlockedException(email.Email, email.ImapAuthError);
    }

    /// <summary>
    /// Обрабатывает ошибку авторизации. При 10-й неудаче пользователь блокируется.
    /// </summary>
    public void OnFailure(UserEmail? email, OpenImapRequest request, Exception exception)
    {
        // Only AuthenticationException counts as a failure. ImapAuthBlockedException is excluded,
        // so the exception thrown by EnsureNotBlocked never adds to the count.
        if (!IsTracked(email, request) || exception is not AuthenticationException || exception is ImapAuthBlockedException)
            return;

        try
        {
            var result = _repository.RegisterFailure(email!.Id, exception.Message, MaxFailures);
            // A null result leaves the in-memory entity unchanged.
            if (result is null)
                return;

            // Copying the repository's counts onto the entity lets a later EnsureNotBlocked on the
            // same instance see the block without reloading it.
            email.ImapAuthFailCount = result.FailCount;
            email.ImapAuthBlocked = result.Blocked;
            email.ImapAuthError = exception.Message;
            if (result.Blocked)
                _logger.LogWarning(
                    "IMAP authorization is disabled for mailbox {EmailId} ({Email}) after {FailCount} failed attempts: {Message}",
                    email.Id, email.Email, result.FailCount, exception.Message);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Can not register IMAP authorization failure for mailbox {EmailId}: {Message}",
                email!.Id, e.Message);
        }
    }
    
    /// <summary>
    /// Сбрасывает счетчик неверных попыток после успешной авторизации.
    /// </summary>
    public void OnSuccess(UserEmail? email, OpenImapRequest request)
    {
        // Skips the repository call when nothing is recorded, which avoids a write after every
        // successful login.
        if (!IsTracked(email, request) || (email!.ImapAuthFailCount == 0 && !email.ImapAuthBlocked))
            return;

        try
        {
            // The entity is cleared only after the repository reset succeeds. If it throws, the
            // catch leaves the in-memory state as it was.
            _repository.Reset(email.Id);
            email.ImapAuthFailCount = 0;
            email.ImapAuthBlocked = false;
            email.ImapAuthError = null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Can not reset IMAP authorization failures for mailbox {EmailId}: {Message}",
                email!.Id, e.Message);
        }
    }
}

/*
 * Reads and updates rows of [dbo].[UserEmails] through Dapper, each method opening its own
 * connection with GetConnection and disposing it on return. Full rows are read with the shared
 * _select text and turned into UserEmail by MapUserEmail. The short queries map straight onto
 * UserEmail or a tuple, so only the selected columns are filled. Lists of ids or addresses go to
 * SQL Server as table-valued parameters, read in the SQL through their Id column, and empty inputs
 * are answered without a query. Connection statuses are written by an UPDATE built only from the
 * groups whose flags say they changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class UserEmailRepository
{
    /// <summary>
    /// Mailboxes of the users; empty for no ids.
    /// </summary>
    public List<UserEmail> GetByUserIds(List<long> ids, ISessionContext sessionContext = null)
    {
        // An empty list returns before any connection is opened, so the IN never receives an empty
        // table.
        if (!ids.FastAny())
        {
            return new List<UserEmail>(0);
        }

        // The ids arrive as a table parameter, so one query serves any number of users.
        var script = _select + " WHERE [UserId] IN (SELECT [Id] FROM @ids)";
        using var connection = GetConnection();
        // ToLongIds builds that table from the list, and each row read as UserEmailData is mapped
        // through MapUserEmail.
        return connection.Query<UserEmailData>(script, new { ids = ids.ToLongIds(x => x) }).Select(MapUserEmail).ToList();
    }

    /// <summary>
    /// Id and owner of every mailbox whose user is active (status 1).
    /// </summary>
    public List<UserEmail> GetShortActiveEmails()
    {
        // The rows are read with NOLOCK, so uncommitted changes may be seen. Only Id and UserId
        // are selected, so the other UserEmail properties keep their defaults.
        const string script = @"SELECT em.[Id], em.[UserId] FROM [dbo].[UserEmails] em with(nolock)
                                 INNER JOIN [dbo].[Users] u with(nolock) ON u.[Id] = em.[UserId] AND u.[Status] = 1";
        using var connection = GetConnection();
        return connection.Query<UserEmail>(script).ToList();
    }

    /// <summary>
    /// Every mailbox with this address, of any user.
    /// </summary>
    public List<UserEmail> GetAllByEmail(string email)
    {
        // The address is compared as given, with no trimming or case change here, unlike
        // GetIdsByEmails.
        var script = _select + " WHERE [Email]=@email";
        using var connection = GetConnection();
        return connection.Query<UserEmailData>(script, new { email }).Select(MapUserEmail).ToList();
    }

    /// <summary>
    /// Every mailbox with one of these addresses; empty for no addresses.
    /// </summary>
    public List<UserEmail> GetAllByEmails(IReadOnlyCollection<string> emails)
    {
        // Null and empty both return a new empty list without a query.
        if (emails == null || emails.Count == 0)
        {
            return new List<UserEmail>(0);
        }

        var script = _select + " WHERE [Email] IN (SELECT [Id] FROM @emails)";
        using var connection = GetConnection();
        // Repeats are dropped with the default string comparer, so addresses that differ only in
        // case are all sent.
        return connection.Query<UserEmailData>(script, new { emails = ToStringList(emails.Distinct()) }).Select(MapUserEmail).ToList();
    }

    /// <summary>
    /// Ids and addresses of the mailboxes with these addresses (trimmed, lower case, repeats
    /// dropped); null for a null list.
    /// </summary>
    public List<(long Id, string Email)> GetIdsByEmails(List<string> emails)
    {
        if (emails == null)
        {
            return null;
        }

        // Example: [" AB ", "ab", "  "] gives ["ab"]. The blank entry is dropped, and the other
        // two trim and lower to the same text.
        var normalized = emails
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A list of only blank entries gives an empty list rather than null, and no query is run.
        if (normalized.Count == 0)
        {
            return new List<(long Id, string Email)>();
        }

        using var connection = GetConnection();
        // Only Id and Email are read, straight into the tuple, also with NOLOCK.
        return connection.Query<(long Id, string Email)>(
            "SELECT [Id], [Email] FROM [dbo].[UserEmails] with(nolock) WHERE [Email] IN (SELECT [Id] FROM @emails)",
            new { emails = ToStringList(normalized) }).ToList();
    }

    /// <summary>
    /// Writes the SMTP, IMAP send, IMAP sync and POP statuses that changed on the mailbox; nothing
    /// when none changed.
    /// </summary>
    public void UpdateConnectionStatus(UserEmailStatusHolder emailStatusHolder, ISessionContext sessionContext)
    {
        ArgumentNullException.ThrowIfNull(emailStatusHolder, nameof(emailStatusHolder));

        // Each changed group adds its status, timestamp and error columns as one SET fragment, so
        // a group is always written whole.
        var sets = new List<string>();
        if (emailStatusHolder.SmtpStatusChanged)
            sets.Add("[SmtpStatus]=@SmtpStatus,[SmtpStatusTimestamp]=@SmtpStatusTimestamp,[SmtpError]=@SmtpError");
        if (emailStatusHolder.ImapSendStatusChanged)
            sets.Add("[ImapSendStatus]=@ImapSendStatus,[ImapSendStatusTimestamp]=@ImapSendStatusTimestamp,[ImapSendError]=@ImapSendError");
        if (emailStatusHolder.ImapSyncStatusChanged)
            sets.Add("[ImapSyncStatus]=@ImapSyncStatus,[ImapSyncStatusTimestamp]=@ImapSyncStatusTimestamp,[ImapSyncError]=@ImapSyncError");
        if (emailStatusHolder.PopStatusChanged)
            sets.Add("[PopStatus]=@PopStatus,[PopStatusTimestamp]=@PopStatusTimestamp,[PopError]=@PopError");

        // When nothing changed, there is no UPDATE and no connection.
        if (sets.Count == 0)
        {
            return;
        }

        var email = emailStatusHolder.Email;
        // Example: if only SMTP and POP changed, the text is UPDATE [dbo].[UserEmails] SET
        // [SmtpStatus]=...,[SmtpError]=@SmtpError,[PopStatus]=...,[PopError]=@PopError WHERE
        // [Id]=@Id.
        var script = new StringBuilder("UPDATE [dbo].[UserEmails] SET ").Append(string.Join(",", sets)).Append(" WHERE [Id]=@Id").ToString();
        using var connection = GetConnection();
        // All status values of the mailbox are passed every time, but only the columns named in
        // the SET text are written.
        connection.Execute(script, new
        {
            email.Id,
            email.SmtpStatus,
            email.SmtpStatusTimestamp,
            email.SmtpError,
            email.ImapSendStatus,
            email.ImapSendStatusTimestamp,
            email.ImapSendError,
            email.ImapSyncStatus,
            email.ImapSyncStatusTimestamp,
            email.ImapSyncError,
            email.PopStatus,
            email.PopStatusTimestamp,
            email.PopError
        });
    }

    private static SqlMapper.ICustomQueryParameter ToStringList(IEnumerable<string> values)
    {
        // Each string becomes a row with one Id property, so the [dbo].[ListOfStrings] table type
        // is read in the SQL as SELECT [Id] FROM the parameter.
        return values.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[ListOfStrings]");
    }
}

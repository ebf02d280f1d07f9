/*
 * Declares one call migrating an IMAP mailbox described by a MigrateImapMailboxMessage.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

public interface IEmailMigrationService
{
    void Migrate(MigrateImapMailboxMessage message);
}

/*
 * Migrates an IMAP mailbox as described by one migration message.
 */
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Services.Emails;

public interface IEmailMigrationService
{
    void Migrate(MigrateImapMailboxMessage message);
}

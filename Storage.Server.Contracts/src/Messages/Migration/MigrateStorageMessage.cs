/*
 * Carries From and To long ids, both settable only during object initialization.
 */
namespace Storage.Server.Contracts.Messages.Migration;

public sealed class MigrateStorageMessage
{
    public long From { get; init; }

    public long To { get; init; }
}

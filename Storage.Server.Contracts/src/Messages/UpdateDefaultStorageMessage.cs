/*
 * Carries a list of file ids, which is null until assigned.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class UpdateDefaultStorageMessage
{
    public List<long> FileIds { get; set; }
}

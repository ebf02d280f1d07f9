/*
 * Carries a list of Contact entities, which is null until assigned.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Contracts.Messages;

public sealed class IndexingContactMessage
{
    public List<Contact> Contacts { get; set; }
}

/*
 * Carries a list of Contact entities; the list is null until assigned.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Contracts.Messages;

public sealed class PersistContactMessage
{
    public List<Contact> Contacts { get; set; }
}

/*
 * Stores one schedule row for a customer. LastDate is nullable, so a row may carry no date.
 */
namespace Storage.Server.Dal.Import.Entities;

/// <summary>LDAP sync schedule row.</summary>
public sealed class LdapSyncSchedule
{
    public long Id { get; set; }
    public int CustomerId { get; set; }
    public DateTime? LastDate { get; set; }
}

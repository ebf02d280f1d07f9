/*
 * One exported user mapping: a local Id, an OldId, an Incoming flag, the customer and the old
 * customer domain.
 */
namespace Storage.Server.Dal.Files.Entities;

public class ExportedUser
{
    public long Id { get; set; }
    public long OldId { get; set; }
    public bool Incoming { get; set; }
    public int CustomerId { get; set; }
    public string OldCustomerDomain { get; set; }
}

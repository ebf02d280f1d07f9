/*
 * Message label with a name, hash, colour, optional owner and ordering number.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailLabel
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Hash { get; set; }
    public string Color { get; set; }
    public long? OwnerId { get; set; }
    public int Order { get; set; }
}

/*
 * Stored mail settings entry, optionally tied to a mailbox by UserEmailId.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailSettingsItem
{
    public EmailSettingsItem()
    {
        // Struct starts non-null, so settings can be read without a null check.
        Struct = new EmailSettingsStruct();
    }

    public long? UserEmailId { get; set; }
    public long Id { get; set; }
    public EmailSettingsStruct Struct { get; set; }
}

/*
 * Mail signature text with flags for adding it to new messages or replies, enabling it, and
 * marking it as the default.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailSettingsSign
{
    public string Name { get; set; }
    public string Value { get; set; }
    public bool IsAddToNew { get; set; }
    public bool IsAddToReply { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsDefault { get; set; }
}

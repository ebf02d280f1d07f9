/*
 * Holds a customer's settings as JSON, together with a version number.
 */
namespace Storage.Server.Dal.Settings.Entities;

public sealed class CustomerSetting
{
    public int CustomerId { get; set; }

    public string Json { get; set; }

    public long Version { get; set; }
}

namespace Storage.Server.Services.Settings.Entities;

/// <summary>
/// Time zones a user chose: the main one and an optional second one shown beside it.
/// </summary>
public sealed class UserTimezone
{
    /// <summary>
    /// Id of the main time zone.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Name of the main time zone.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// The second time zone is shown.
    /// </summary>
    public bool SecondEnabled { get; set; }

    /// <summary>
    /// Id of the second time zone; 0 when none is chosen.
    /// </summary>
    public long SecondId { get; set; }

    /// <summary>
    /// Name of the second time zone.
    /// </summary>
    public string SecondTimezoneName { get; set; }
}

namespace Storage.Server.Dal.Events.Entities;

/// <summary>
/// Not a flags enum. Full is 0 and therefore the default, and Date is a separate mode.
/// </summary>
public enum SaveEventRecurringOptions
{
    Full = 0,
    Date = 1,
    /// <summary>Every field; the same as Full.</summary>
    AllFields = Full
}

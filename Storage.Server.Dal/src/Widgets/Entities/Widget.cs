using System;

namespace Storage.Server.Dal.Widgets.Entities;

/// <summary>
/// A widget row joined with the requesting user's link to it.
/// </summary>
public sealed class Widget
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int Type { get; set; }

    public DateTime? Timestamp { get; set; }

    public long? IconId { get; set; }

    /// <summary>
    /// Set when the user has added the widget; null otherwise.
    /// </summary>
    public long? UserId { get; set; }
}

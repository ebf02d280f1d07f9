using System;

namespace Storage.Server.Dal.Events.Entities;

/// <summary>
/// Date is 0, which is the empty flag set. Full currently has the same value as Status.
/// </summary>
[Flags]
public enum EventExceptionSaveOptions
{
    Date = 0,
    Status = 1 << 0,
    Full = Status,
    /// <summary>The same as Date.</summary>
    WithDate = Date,
    /// <summary>The same as Status.</summary>
    WithStatus = Status,
    /// <summary>The same as Full.</summary>
    AllFields = Full
}

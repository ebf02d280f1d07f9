/*
 * Save-option flags; Date is zero, so it is the empty set and Full equals Status.
 */
using System;

namespace Storage.Server.Dal.Events.Entities;

[Flags]
public enum EventSaveOptions
{
    Date = 0,
    Status = 1 << 0,
    Full = Status
}

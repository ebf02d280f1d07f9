/*
 * Save-option enums; in both flag enums Date is zero and sets no bit, and Full is the same value
 * as Status.
 */
using System;

namespace Storage.Server.Dal.Events.Entities;

public enum SaveEventRecurringOptions
{
    Full = 0,
    Date = 1
}

[Flags]
public enum EventSaveOptions
{
    Date = 0,
    Status = 1,
    Full = Status
}

[Flags]
public enum EventExceptionSaveOptions
{
    Date = 0,
    Status = 1,
    Full = Status
}

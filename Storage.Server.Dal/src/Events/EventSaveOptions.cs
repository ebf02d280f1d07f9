/*
 * Date is the zero flag; Full is the same bit as Status.
 */
using System;

namespace Storage.Server.Dal.Events;

[Flags]
public enum EventSaveOptions
{
    Date = 0x0,

    Status = 0x1,

    Full = Status,

}

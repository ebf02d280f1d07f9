/*
 * A plain enum, not flags: Full is 0 and Date is 1.
 */
namespace Storage.Server.Dal.Events;

public enum SaveEventRecurringOptions
{

    Full,

    Date,
}

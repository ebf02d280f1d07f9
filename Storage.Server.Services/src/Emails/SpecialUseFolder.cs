/*
 * Roles of special mailbox folders; Inbox is the zero default.
 */
namespace Storage.Server.Services.Emails;

public enum SpecialUseFolder
{
    Inbox,
    Drafts,
    Sent,
    Archive,
    Junk,
    Trash,
    Templates,
    Snooze
}

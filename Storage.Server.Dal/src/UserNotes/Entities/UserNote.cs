/*
 * Holds one text note for a user id.
 */
namespace Storage.Server.Dal.UserNotes.Entities;

public class UserNote
{
    public long UserId { get; set; }

    public string Note { get; set; }
}

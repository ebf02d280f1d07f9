/*
 * Request setting the note text for the user given by UserId.
 */
namespace Storage.Server.Controllers.Models.V2.UserNotes
{
    public sealed class UpdateNoteRequest
    {
        public long UserId { get; set; }
        public string Note { get; set; }
    }
}

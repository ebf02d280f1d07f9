/*
 * Organizer identity: optional contact and user ids, with a name and email.
 */
namespace Storage.Server.Services.Events.Entities;

public sealed class EventOrganizerModel
{
	public long? ContactId { get; set; }

	public string Name  { get; set; }

	public string Email { get; set; }

    public long? UserId { get; set; }
}

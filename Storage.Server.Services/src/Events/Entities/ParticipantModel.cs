/*
 * One event participant: optional contact, role and user ids, an access type, name parts, email,
 * position and description, an avatar flag, an optional attending type, and a notification send
 * status with an optional timestamp. Every id is nullable, so an entry can carry none of them.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class ParticipantModel
{
	public long? ContactId { get; set; }

    public long? RoleId { get; set; }

    public AccessType AccessType { get; set; }

	public string Email { get; set; }

	public string Name { get; set; }

    public AttendingType? AttendingType { get; set; }

    public string Description { get; set; }

    public long? UserId { get; set; }

    public bool HasAvatar { get; set; }

    public string Surname { get; set; }

    public string FirstName { get; set; }

    public string MiddleName { get; set; }

    public string Position { get; set; }

    public EventNotifySendStatus NotifyStatus { get; set; }

    public DateTime? NotifyStatusTimestamp { get; set; }
}

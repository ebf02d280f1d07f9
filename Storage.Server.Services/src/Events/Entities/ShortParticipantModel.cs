/*
 * Reduced participant view with access type, optional attending type and a description.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.Events.Entities;

public sealed class ShortParticipantModel
{
    public AccessType AccessType { get; set; }

    public AttendingType? AttendingType { get; set; }

    public string Description { get; set; }
}

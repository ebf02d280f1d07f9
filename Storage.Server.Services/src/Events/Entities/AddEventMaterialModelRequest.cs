/*
 * Carries the acting user plus an event id and a document id.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Events.Entities;

public sealed class AddEventMaterialModelRequest
{
	public User User { get; set; }

	public long EventId { get; set; }

	public long DocumentId { get; set; }
}

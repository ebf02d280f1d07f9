/*
 * Request body pairing an optional event id with optional document ids.
 */
namespace Storage.Server.Controllers.Models.Events;

public class AddEventMaterialRequestData
{
	public long? EventId{get; set;}

	public long[]? DocumentIds { get; set; }
}

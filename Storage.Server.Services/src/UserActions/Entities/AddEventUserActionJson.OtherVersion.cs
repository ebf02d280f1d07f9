/*
 * Carries a single EventDetail on top of the shared UserActionJsonBase fields.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.UserActions.Entities;

public class AddEventUserActionJson : UserActionJsonBase
{
	public EventDetail Event { get; set; }
}

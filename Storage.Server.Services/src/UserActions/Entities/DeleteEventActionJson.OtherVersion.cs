/*
 * Holds one Event contract object on the shared user action base.
 */
using Storage.Server.Contracts.Events;

namespace Storage.Server.Services.UserActions.Entities
{
	public sealed class DeleteEventActionJson : UserActionJsonBase
    {
        public Event Event { get; set; }
    }
}

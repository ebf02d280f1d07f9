using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Events.Entities
{
    public enum EventSaveType
    {
        /// <summary>
        /// All is the zero value, so an unassigned EventSaveType means All.
        /// </summary>
        All,
        DoNotSaveParticipants,
        Copy
    }
}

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
        Copy,
        /// <summary>Only the event itself, not the rest of its series (ExportDataFromCsMessageHandler); the next number after Copy.</summary>
        OnlyThis,
        /// <summary>Only move the event in time (EventService.Save, another version); the next number.</summary>
        Move
    }
}

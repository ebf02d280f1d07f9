/*
 * Absence records. SaveUserAbsenceRequest carries the editable fields, and UserAbsence adds the
 * stored Id, the author and an edit flag, so a stored absence can be used wherever a save request
 * is expected.
 */
using System;

namespace Storage.Server.Contracts.Projects
{
    public class SaveUserAbsenceRequest
    {
        public long UserId { get; set; }
        public UserAbsenceType Type { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal? HoursPerDay { get; set; }
        public string? Comment { get; set; }
    }

    public sealed class UserAbsence : SaveUserAbsenceRequest
    {
        public long Id { get; set; }
        public long AuthorId { get; set; }
        public bool CanEdit { get; set; }
    }
}

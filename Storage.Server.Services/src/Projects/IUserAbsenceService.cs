/*
 * Declares listing absences in a from–to range for given user ids, creating, updating and deleting
 * one absence, and finding which of the given user ids the acting user may edit.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Services.Projects
{
    public interface IUserAbsenceService
    {
        List<UserAbsence> List(DateTime from, DateTime to, ICollection<long> userIds, User user);
        UserAbsence Create(SaveUserAbsenceRequest request, User user);
        UserAbsence Update(long id, SaveUserAbsenceRequest request, User user);
        void Delete(long id, User user);

        /// <summary>Возвращает набор userId, отсутствия которых разрешено редактировать пользователю.</summary>
        HashSet<long> GetEditableUserIds(ICollection<long> userIds, User user);
    }
}

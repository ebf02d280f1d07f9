/*
 * Declares user absence storage scoped by customer: reads by id or by users within a from-to date
 * range, an insert returning a long id, update and delete.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IUserAbsenceRepository
{
    UserAbsenceEntity Get(long id, int customerId);

    List<UserAbsenceEntity> Get(int customerId, ICollection<long> userIds, DateTime from, DateTime to);

    long Insert(UserAbsenceEntity item);

    void Update(UserAbsenceEntity item);

    void Delete(long id);
}

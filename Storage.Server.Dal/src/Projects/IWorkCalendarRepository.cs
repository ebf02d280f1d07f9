/*
 * Declares per-customer work calendar days: reads over a date range, and replacing one year's days
 * in a single call.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Server.Dal.Projects;

public interface IWorkCalendarRepository
{
    List<WorkCalendarDayEntity> Get(int customerId, DateTime from, DateTime to);

    void ReplaceYear(int customerId, int year, ICollection<WorkCalendarDayEntity> days);
}

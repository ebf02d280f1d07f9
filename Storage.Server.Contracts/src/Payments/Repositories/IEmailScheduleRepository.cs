/*
 * Declares reading the list of licence email schedules and updating one schedule.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Payments.Repositories.Entities;

namespace Storage.Server.Contracts.Payments.Repositories
{
	public interface IEmailScheduleRepository
	{
		List<LicenseEmailSchedule> Get();
		void Update(LicenseEmailSchedule schedule);
	}
}

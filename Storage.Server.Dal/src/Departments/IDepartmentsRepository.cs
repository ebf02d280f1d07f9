/*
 * Contract for reading and writing departments, which are stored as group entities, listed per
 * customer id and looked up by long ids.
 */
namespace Storage.Server.Dal.Departments;

using Storage.Server.Contracts.Entities;

public interface IDepartmentsRepository
{
		IEnumerable<GroupEntity> GetAll(int customerId);

		GroupEntity Add(GroupEntity department);

		GroupEntity Get(long id);

		void UpdateUserDepartment(long userId, long departmentId);

		string GetMainUserName(long id);
}

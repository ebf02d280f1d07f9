/*
 * Creates, reads, updates and deletes employee records by long id; creation returns the new id,
 * and lookup by user id is also offered.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public interface IEmployeeRepository
    {
        long CreateEmployee(EmployeeEntity employee);

        EmployeeEntity GetEmployee(long employeeId);

        void UpdateEmployee(EmployeeEntity employee);

        void DeleteEmployee(long id);

        EmployeeEntity GetEmployeeByUserId(long userId);
    }
}

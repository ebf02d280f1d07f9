/*
 * Keeps the link between a company id and employee ids: it can add or remove a link, test whether
 * one exists, and list a company's employee ids.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Companies
{
    public interface ICompanyEmployeesRepository
    {
        void AddEmployeeToCompany(long companyId, long employeeId);

        void RemoveEmployeeFromCompany(long companyId, long employeeId);

        bool IsCompanyEmployee(long companyId, long employeeId);

        List<long> GetEmployees(long companyId);
    }
}

/*
 * Keeps which user ids own a company id, with a separate add method for a super owner, alongside
 * ways to test, remove and list owners.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Companies
{
    public interface ICompanyOwnersRepository
    {
        void AddSuperOwnerToCompany(long companyId, long userId);
        
        void AddOwnerToCompany(long companyId, long userId);

        bool IsCompanyOwner(long companyId, long userId);

        void RemoveOwner(long companyId, long userId);

        List<long> GetOwners(long companyId);
    }
}

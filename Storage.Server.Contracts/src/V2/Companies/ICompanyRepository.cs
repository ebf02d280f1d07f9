/*
 * Creates a company and returns its new long id, which is then used to update or read it.
 */
namespace Storage.Server.Contracts.V2.Companies
{
    public interface ICompanyRepository
    {
        long CreateCompany(CompanyEntity companyEntity);

        void UpdateCompany(CompanyEntity companyEntity);

        CompanyEntity GetCompanyInfo(long companyId);
    }
}

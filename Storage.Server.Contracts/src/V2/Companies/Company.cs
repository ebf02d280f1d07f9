using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// Holds a company's id and name, its nested CompanyInfo details and a list of owner ids.
    /// MappingExtensions converts it to and from CompanyEntity.
    /// </summary>
    public class Company
    {
        public long CompanyId { get; set; }

        public string CompanyName { get; set; }

        public CompanyInfo CompanyInfo { get; set; }

        public List<long> OwnersList { get; set; }

    }
}

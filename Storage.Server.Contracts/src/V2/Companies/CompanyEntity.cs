/*
 * Flat company row: the fields nested in CompanyInfo sit inline beside the id and name. It also
 * has a CreatorId that Company has no field for.
 */
using System;

namespace Storage.Server.Contracts.V2.Companies
{
    public class CompanyEntity
    {
        public long CompanyId { get; set; }

        public long CreatorId { get; set; }

        public string CompanyName { get; set; }

        public string Description { get; set; }

        public TimeSpan? WorkTimeBegin { get; set; }

        public TimeSpan? WorkTimeEnd { get; set; }

        public DateTime Created { get; set; }

    }
}

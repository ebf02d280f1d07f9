/*
 * Details nested in Company: a description, a creation time, optional work start and end times as
 * TimeSpan, and activity categories, which CompanyEntity cannot hold.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.V2.Companies
{
    public class CompanyInfo
    {
        public string Description { get; set; }

        public DateTime Created { get; set; }

        public TimeSpan? WorkTimeBegin { get; set; }

        public TimeSpan? WorkTimeEnd { get; set; }

        public List<ActivityCategory> ActivityCategories { get; set; }
    }
}

/*
 * Extends the role list options with filters on role types, user, parent and customer ids, ids to
 * skip, a numeric range, creation and change date windows, and a sort field and order.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth
{
    public class RoleListOptionsExtended : RoleListOptions
    {
        public List<RoleType> Types { get; set; }

        public List<long> UserIds { get; set; }

        public List<long> ParentIds { get; set; }

        /// <summary>
        /// Both range bounds are nullable, so a filter can give one, both or neither.
        /// </summary>
        public int? FromRange { get; set; }

        public int? ToRange { get; set; }

        public DateTime? ChangeFrom { get; set; }

        public DateTime? ChangeTo { get; set; }

        public DateTime? CreateFrom { get; set; }

        public DateTime? CreateTo { get; set; }
        
        public RoleSortField SortField { get; set; }
        
        public int? SortOrder { get; set; }
        
        public List<int> CustomerIds { get; set; }

        public List<long> SkipIds { get; set; }
    }
}

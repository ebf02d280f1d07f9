/*
 * Extends the short category with its customer, an optional owner, change and creation times,
 * where it may be assigned, and a list of role principals tied to assignment.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Categories
{
    public sealed class Category : CategoryShort
    {
        public Int32 CustomerId { get; set; }

        /// <summary>
        /// Nullable, so a category may have no owner at all.
        /// </summary>
        public Int64? OwnerId { get; set; }

        public DateTime Timestamp { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// Домены/области действия
        /// </summary>
        public CategoryAssignmentAvailability AssignmentAvailability { get; set; }

        /// <summary>
        /// Список ролей для аванс
        /// </summary>
        public List<CategoryRightsPrincipal> AssignmentRoles { get; set; }
    }
}

/*
 * Describes who may use a category: its assignment availability, the users and roles granted, and
 * an edit flag.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Categories
{
    public sealed class CategoryRights
    {
        public long CategoryId { get; set; }

        public CategoryAssignmentAvailability AssignmentAvailability { get; set; }

        /// <summary>
        /// Both lists start empty, not null, so callers can add to them straight away.
        /// </summary>
        public List<CategoryRightsPrincipal> Users { get; set; } = new List<CategoryRightsPrincipal>();

        public List<CategoryRightsPrincipal> Roles { get; set; } = new List<CategoryRightsPrincipal>();

        public bool CanEdit { get; set; }
    }
}

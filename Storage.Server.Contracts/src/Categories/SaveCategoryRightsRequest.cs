/*
 * Sets a category's assignment availability and the user and role ids it is granted to; both id
 * lists start empty.
 */
using System.Collections.Generic;

namespace Storage.Server.Contracts.Categories
{
    public class SaveCategoryRightsRequest
    {
        public CategoryAssignmentAvailability AssignmentAvailability { get; set; }

        public List<long> UserIds { get; set; } = new List<long>();

        public List<long> RoleIds { get; set; } = new List<long>();
    }
}

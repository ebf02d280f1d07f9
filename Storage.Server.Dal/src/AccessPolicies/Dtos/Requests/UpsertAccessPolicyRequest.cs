/*
 * Holds a request to create or update an access policy and maps it to an AccessPolicy. Map copies
 * only the id, name, description, customer and rules, so Roles and Users stay in the request.
 */
using System.Collections.Generic;
using Storage.Server.Dal.AccessPolicies.Models;

namespace Storage.Server.Dal.AccessPolicies.Dtos.Requests
{
    public sealed class UpsertAccessPolicyRequest
    {
        public string Name { get; set; }

        public string Description { get; set; } = string.Empty;

        public long CustomerId { get; set; }

        public AccessPolicyRules AccessPolicyRules { get; set; }

        public ICollection<long> Roles { get; set; } = new List<long>();

        public ICollection<long> Users { get; set; } = new List<long>();

        /// <summary>
        /// With no argument the entity's Id is 0, and Map(7) yields an entity with Id 7.
        /// </summary>
        public AccessPolicy Map(long accessPolicyId = 0)
        {
            return new()
            {
                Id = accessPolicyId,
                Name = Name,
                Description = Description,
                CustomerId = CustomerId,
                AccessPolicyRules = AccessPolicyRules,
            };
        }
    }
}

/*
 * Manages file upload policies through async create, read, update and delete, plus duplication and
 * a usage lookup. Every method takes the acting User and a CancellationToken.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.FileUploadPolicies;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.FileGroups
{
    public interface IFileUploadPolicyService
    {
        Task<List<FileUploadPolicy>> GetListAsync(User user, int? customerId, CancellationToken cancellationToken);

        Task<FileUploadPolicy> GetAsync(User user, long id, CancellationToken cancellationToken);

        Task<FileUploadPolicy> CreateAsync(User user, FileUploadPolicy policy, CancellationToken cancellationToken);

        Task<FileUploadPolicy> UpdateAsync(User user, FileUploadPolicy policy, CancellationToken cancellationToken);

        /// <summary>
        /// Copies the policy with the given id under a new name for the given customer.
        /// </summary>
        Task<FileUploadPolicy> DuplicateAsync(User user, long id, string name, int customerId, CancellationToken cancellationToken);

        Task DeleteAsync(User user, long id, CancellationToken cancellationToken);

        /// <summary>
        /// Pages through usages with offset and count, filtered by query; customerId is optional
        /// and comes after the token, so pass it by name.
        /// </summary>
        Task<List<FileUploadPolicyUsage>> GetUsageAsync(User user,
            long id,
            string query,
            int offset,
            int count,
            CancellationToken cancellationToken,
            int? customerId = null);
    }
}

/*
 * Declares storage of file upload policies and their links to quotas. Policies get asynchronous
 * list, get, save, delete and usage search. The policy ids assigned to each quota id are read and
 * written synchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Dal.FileUploadPolicies;

public interface IFileUploadPolicyRepository
{
    /// <summary>
    /// allCustomers sits beside customerIds here and in GetUsageAsync. GetUsageAsync pages by
    /// offset and count and takes a text query.
    /// </summary>
    Task<List<FileUploadPolicy>> GetListAsync(List<int> customerIds, CancellationToken cancellationToken, bool allCustomers = false);
    Task<FileUploadPolicy> GetAsync(long id, CancellationToken cancellationToken, List<int> customerIds = null);
    Task<long> SaveAsync(FileUploadPolicy policy, long userId, CancellationToken cancellationToken);
    Task DeleteAsync(long id, CancellationToken cancellationToken);
    Task<List<FileUploadPolicyUsage>> GetUsageAsync(long id, List<int> customerIds, bool allCustomers, string query, int offset, int count, CancellationToken cancellationToken);
    List<FileUploadPolicy> GetApplicable(List<long> quotaIds);
    /// <summary>
    /// GetAssignments maps each quota id to an array of policy ids. SetAssignments writes one such
    /// array for a single quota id.
    /// </summary>
    Dictionary<long, long[]> GetAssignments(List<long> quotaIds);
    void SetAssignments(long quotaId, long[] policyIds);
}

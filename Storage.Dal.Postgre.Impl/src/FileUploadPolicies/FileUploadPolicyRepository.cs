/*
 * Stores upload policies in PostgreSQL through Dapper, along with the link table that ties
 * policies to user quotas. Reads take a customer-id scope: a policy is visible when it has no
 * customer or its customer is in scope, and the shared Select counts only the in-scope quota
 * links. SaveAsync, DeleteAsync and SetAssignments each start their own transaction unless the
 * connection wrapper already has one. They lock rows first, then validate, write and commit.
 * Failures are raised as ApiException with numeric codes, mostly as BadRequest via Error.
 */
using Dapper;
using Npgsql;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal;
using Storage.Server.Dal.FileUploadPolicies;

namespace Storage.Dal.Postgre.Impl.FileUploadPolicies;

/// <summary>SQL implementation for policy records.</summary>
public sealed class FileUploadPolicyRepository : RepositoryBase, IFileUploadPolicyRepository
{
    const string Select = "SELECT p.*, " +
        "(SELECT count(*) FROM public.\"QuotaFileUploadPolicies\" r JOIN public.\"UserQuotas\" q ON q.\"Id\"=r.\"QuotaId\" WHERE r.\"PolicyId\"=p.\"Id\" "+
        "AND (@allCustomers OR q.\"CustomerId\"=ANY(@scope))) AS \"UsageCount\" " +
        "FROM public.\"FileUploadPolicies\" p ";
    public FileUploadPolicyRepository(IConnectionProvider provider) : base(provider, ConstsRepositories.StorageServerConnection)
    {
    }

    /// <summary>Returns visible policies by application authorization.</summary>
    public async Task<List<FileUploadPolicy>> GetListAsync(List<int> customerIds, CancellationToken cancellationToken, bool allCustomers = false)
    {
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        // With customerIds [3,7] and allCustomers false, the query returns policies whose
        // CustomerId is null, 3 or 7. System policies come first, then the rest ordered by Name
        // and Id, so paging stays stable. customerIds must not be null because ToArray is called
        // on it unconditionally.
        return (await connection.QueryAsync<FileUploadPolicy>(new CommandDefinition(
            Select + "WHERE @allCustomers OR p.\"CustomerId\" IS NULL OR p.\"CustomerId\"=ANY(@ids) ORDER BY p.\"IsSystem\" DESC,p.\"Name\",p.\"Id\"",
            new { ids = customerIds.ToArray(), scope = customerIds.ToArray(), allCustomers },
            flags: CommandFlags.Buffered,
            cancellationToken: cancellationToken)))
            .ToList();
    }

    /// <summary>Returns a policy with its assigned quota count.</summary>
    public async Task<FileUploadPolicy> GetAsync(long id, CancellationToken cancellationToken,
        List<int> customerIds = null)
    {
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A null customerIds means no restriction: allCustomers becomes true and scope an empty
        // array. An empty list instead limits the result to policies without a customer. The
        // method returns null when the id is missing or outside the scope.
        return await connection.QuerySingleOrDefaultAsync<FileUploadPolicy>(new CommandDefinition(
                Select + "WHERE p.\"Id\"=@id AND (@allCustomers OR p.\"CustomerId\" IS NULL OR p.\"CustomerId\"=ANY(@scope))",
                new { id, scope = customerIds?.ToArray() ?? [], allCustomers = customerIds == null },
                flags: CommandFlags.Buffered,
                cancellationToken: cancellationToken))
            .ConfigureAwait(false);
    }

    /// <summary>Saves a policy and locks its tenant before independent validation.</summary>
    public async Task<long> SaveAsync(FileUploadPolicy policy, long userId, CancellationToken cancellationToken)
    {
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        // When the connection is a PgConnectionWrapper with an active transaction, transaction
        // stays null and the commands run in that outer transaction, whose owner commits it.
        var ownsTransaction = !(connection is PgConnectionWrapper wrapper && wrapper.HasActiveTransaction);
        using var transaction = ownsTransaction ? connection.BeginTransaction() : null;
        // The pattern is not > 0 rejects both a null and a non-positive CustomerId, so policies
        // without a customer cannot be saved through this method.
        if (policy.CustomerId is not > 0) throw Error(65008, "PolicyCustomerRequired");
        // FOR KEY SHARE keeps the customer row from being deleted or re-keyed until commit, while
        // still allowing other updates to it. Only a customer whose Status is 1 is found.
        var customerId = await connection.QuerySingleOrDefaultAsync<int?>(new CommandDefinition(
                "SELECT \"Id\" FROM public.\"Customers\" WHERE \"Id\"=@customerId AND \"Status\"=@activeStatus FOR KEY SHARE",
                new { customerId = policy.CustomerId.Value, activeStatus = 1 }, transaction,
                flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        if (customerId == null) throw Error(65009, "PolicyCustomerNotFound");
        var parameters = new DynamicParameters(policy);
        parameters.Add("userId", userId);
        // Id 0 means insert. Otherwise the update is optimistic: it matches only a non-system row
        // of the same customer whose Version equals the caller's, then increments Version and
        // stamps UpdatedAt in UTC. CustomerId is not in the SET list, so an update cannot move a
        // policy to another customer.
        var sql = policy.Id == 0
            ? "INSERT INTO public.\"FileUploadPolicies\" (\"CustomerId\",\"Name\",\"Mode\",\"Extensions\",\"CustomExtensions\",\"ManualMimeCheckEnabled\",\"ManualMimeTypes\",\"CreatedBy\",\"UpdatedBy\") VALUES (@CustomerId,@Name,@Mode,@Extensions,@CustomExtensions,@ManualMimeCheckEnabled,@ManualMimeTypes,@userId,@userId) RETURNING \"Id\""
            : "UPDATE public.\"FileUploadPolicies\" SET \"Name\"=@Name,\"Mode\"=@Mode,\"Extensions\"=@Extensions,\"CustomExtensions\"=@CustomExtensions,\"ManualMimeCheckEnabled\"=@ManualMimeCheckEnabled,\"ManualMimeTypes\"=@ManualMimeTypes,\"UpdatedAt\"=timezone('utc',now()),\"UpdatedBy\"=@userId,\"Version\"=\"Version\"+1 WHERE \"Id\"=@Id AND NOT \"IsSystem\" AND \"CustomerId\"=@CustomerId AND \"Version\"=@Version RETURNING \"Id\"";
        // A unique-constraint violation from either the insert or the update is reported as
        // PolicyNameAlreadyExists.
        try
        {
            // When no row is returned, the result is the default 0. For an update this happens
            // when the row is missing, is a system policy, belongs to another customer or has a
            // stale Version, and all of these are reported as a version conflict.
            var value = await connection.QuerySingleOrDefaultAsync<long>(new CommandDefinition(sql, parameters, transaction,
                flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
            if (value == 0) throw Error(65018, "PolicyVersionConflict");
            // If anything throws before this point, disposing the owned transaction rolls back the
            // work.
            if (ownsTransaction) transaction.Commit();
            return value;
        }
        catch (PostgresException exception) when (exception.SqlState == PostgresErrorCodes.UniqueViolation)
        { throw Error(65017, "PolicyNameAlreadyExists"); }
    }

    /// <summary>Locks, checks, and removes one policy.</summary>
    public async Task DeleteAsync(long id, CancellationToken cancellationToken)
    {
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        var ownsTransaction = !(connection is PgConnectionWrapper wrapper && wrapper.HasActiveTransaction);
        using var transaction = ownsTransaction ? connection.BeginTransaction() : null;
        // FOR UPDATE locks the policy, so a SetAssignments that takes FOR SHARE on it waits until
        // this delete commits or rolls back.
        var policy = await connection.QuerySingleOrDefaultAsync<FileUploadPolicy>(new CommandDefinition(
            "SELECT * FROM public.\"FileUploadPolicies\" WHERE \"Id\"=@id FOR UPDATE", new { id }, transaction,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A missing policy is reported with NotFound, unlike the BadRequest errors built by Error.
        if (policy == null) throw new ApiException(ApiStatusCode.NotFound, 65006, "PolicyNotFound");
        if (policy.IsSystem) throw Error(65016, "SystemPolicyCannotBeDeleted");
        // This counts links across every customer, unlike the scoped UsageCount. Any link at all
        // blocks deletion, and the count is returned in the error payload.
        var count = await connection.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT count(*) FROM public.\"QuotaFileUploadPolicies\" WHERE \"PolicyId\"=@id", new { id }, transaction,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        if (count > 0) throw new ApiException(ApiStatusCode.BadRequest, 65004, "PolicyInUse", new { count });
        await connection.ExecuteAsync(new CommandDefinition(
            "DELETE FROM public.\"FileUploadPolicies\" WHERE \"Id\"=@id", new { id }, transaction,
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken)).ConfigureAwait(false);
        if (ownsTransaction) transaction.Commit();
    }

    /// <summary>Returns authorized quota usages of a policy.</summary>
    public async Task<List<FileUploadPolicyUsage>> GetUsageAsync(long id, List<int> customerIds, bool allCustomers, string query, int offset, int count, CancellationToken cancellationToken)
    {
        using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
        // The name filter is a case-insensitive substring match using strpos on lowered text, so %
        // and _ in query are matched literally, and a null query turns the filter off.
        // AssignmentCount is the number of QuotaEntityRelations rows for each quota. With offset
        // 20 and count 10, rows 21 to 30 are returned in Name then Id order.
        return (await connection.QueryAsync<FileUploadPolicyUsage>(new CommandDefinition(
            "SELECT q.\"Id\" AS \"QuotaId\",q.\"Name\",q.\"Size\",(SELECT count(*) FROM public.\"QuotaEntityRelations\" a WHERE a.\"QuotaId\"=q.\"Id\") AS \"AssignmentCount\" FROM public.\"QuotaFileUploadPolicies\" r JOIN public.\"UserQuotas\" q ON q.\"Id\"=r.\"QuotaId\" WHERE r.\"PolicyId\"=@id AND (@allCustomers OR q.\"CustomerId\"=ANY(@ids)) AND (@query IS NULL OR strpos(lower(q.\"Name\"),lower(@query))>0) ORDER BY q.\"Name\",q.\"Id\" OFFSET @offset LIMIT @count",
            new { id, ids = customerIds.ToArray(), allCustomers, query, offset, count },
            flags: CommandFlags.Buffered, cancellationToken: cancellationToken))).ToList();
    }

    /// <summary>Returns policies assigned to the given quotas in one query.</summary>
    public List<FileUploadPolicy> GetApplicable(List<long> quotaIds)
    {
        // An empty list returns at once without opening a connection. EXISTS returns each policy
        // once, even when it is linked to several of the given quotas.
        if (quotaIds.Count == 0) return [];
        using var connection = GetConnection();
        return connection.Query<FileUploadPolicy>(
            "SELECT p.* FROM public.\"FileUploadPolicies\" p WHERE EXISTS (SELECT 1 FROM public.\"QuotaFileUploadPolicies\" r WHERE r.\"PolicyId\"=p.\"Id\" AND r.\"QuotaId\"=ANY(@ids))",
            new { ids = quotaIds.ToArray() }, buffered: true).ToList();
    }

    /// <summary>Returns explicit assignments for multiple quotas in one query.</summary>
    public Dictionary<long, long[]> GetAssignments(List<long> quotaIds)
    {
        if (quotaIds.Count == 0) return [];
        using var connection = GetConnection();
        var rows = connection.Query("SELECT \"QuotaId\",\"PolicyId\" FROM public.\"QuotaFileUploadPolicies\" WHERE \"QuotaId\"=ANY(@ids)", new { ids = quotaIds.ToArray() }, buffered: true);
        // Rows (5,1), (5,2) and (9,1) become {5:[1,2], 9:[1]}. Quotas with no links are left out
        // of the dictionary rather than mapped to empty arrays.
        return rows.GroupBy(x => (long)x.QuotaId).ToDictionary(x => x.Key, x => x.Select(r => (long)r.PolicyId).ToArray());
    }

    /// <summary>Replaces a quota's policy set after locking and tenant validation.</summary>
    public void SetAssignments(long quotaId, long[] policyIds)
    {
        // Null leaves the existing assignments untouched, while an empty array clears them all.
        if (policyIds == null) return;
        // Removing duplicates lets the count check below compare against distinct rows, and
        // sorting makes the policy locks be taken in Id order. For example, [4,2,4] becomes [2,4].
        var ids = (policyIds ?? []).Distinct().OrderBy(x => x).ToArray();
        using var connection = GetConnection();
        var ownsTransaction = !(connection is PgConnectionWrapper wrapper && wrapper.HasActiveTransaction);
        using var transaction = ownsTransaction ? connection.BeginTransaction() : null;
        // Locking the quota row FOR UPDATE makes concurrent replacements for the same quota run
        // one after another.
        var quota = connection.QuerySingleOrDefault<Storage.Server.Dal.UserQuotas.Entities.UserQuota>("SELECT * FROM public.\"UserQuotas\" WHERE \"Id\"=@quotaId FOR UPDATE", new { quotaId }, transaction);
        if (quota == null) throw Error(65019, "AssignmentQuotaNotFound");
        var policies = connection.Query<FileUploadPolicy>("SELECT * FROM public.\"FileUploadPolicies\" WHERE \"Id\"=ANY(@ids) ORDER BY \"Id\" FOR SHARE", new { ids }, transaction).ToList();
        // Any unknown id makes the counts differ. For example, ids [2,4] with only policy 2
        // present give 1 against 2.
        if (policies.Count != ids.Length) throw Error(65020, "AssignmentPolicyNotFound");
        // A policy without a customer can be linked to any quota, but a customer's policy can only
        // be linked to a quota of that same customer.
        if (policies.Any(p => p.CustomerId.HasValue && p.CustomerId != quota.CustomerId)) throw Error(65021, "AssignmentPolicyCustomerMismatch");
        // Deleting and then re-inserting inside one transaction replaces the whole set at once.
        connection.Execute("DELETE FROM public.\"QuotaFileUploadPolicies\" WHERE \"QuotaId\"=@quotaId", new { quotaId }, transaction);
        foreach (var policyId in ids)
            connection.Execute("INSERT INTO public.\"QuotaFileUploadPolicies\" (\"QuotaId\",\"PolicyId\") VALUES (@quotaId,@id)", new { quotaId, id = policyId }, transaction);
        if (ownsTransaction) transaction.Commit();
    }

    static ApiException Error(int code,string key)=>new(ApiStatusCode.BadRequest,code,key);
}

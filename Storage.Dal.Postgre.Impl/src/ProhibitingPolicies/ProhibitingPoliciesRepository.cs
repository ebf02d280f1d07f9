/*
 * Stores prohibiting policies, their rules and their members in three PostgreSQL tables through
 * Dapper. Each public call takes a connection from GetConnection and disposes it when it returns.
 * Policy reads load the policy rows first and then run one extra rules query per policy, so
 * reading N policies costs N+1 queries. Saving a policy upserts its row and, only when it carries
 * rules, deletes every stored rule of that policy and re-inserts the given set under the policy's
 * Id. Members are added and removed separately from policies, and are deleted along with the rules
 * when a policy is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Repositories;


namespace Storage.Dal.Postgre.Impl.ProhibitingPolicies
{
    public sealed class ProhibitingPoliciesRepository : RepositoryBase, IProhibitingPoliciesRepository
    {
        /// <summary>
        /// Shared column list for policy reads. Dapper maps the columns by name onto
        /// ProhibitingPolicy properties, and the trailing space lets a clause follow.
        /// </summary>
        private const string SelectPolicies = @"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"", ""NetworkScope"" FROM public.""ProhibitingPolicies"" ";
        /// <summary>
        /// Member reads append a WHERE clause on PolicyId to this column list.
        /// </summary>
        private const string SelectMembers = @"SELECT ""PolicyId"", ""EntityId"", ""EntityType"" FROM public.""ProhibitingPoliciesMembers"" ";
        /// <summary>
        /// Rule reads append a WHERE clause on PolicyId to this column list. The columns match
        /// those returned by the DELETE ... RETURNING in DeleteAllPolicyProhibitions.
        /// </summary>
        private const string SelectRules = @"SELECT ""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"" FROM public.""ProhibitingPoliciesRules"" ";

        public ProhibitingPoliciesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        /// <summary>
        /// Returns null for null input. Otherwise it returns the same instance, with Id filled in
        /// after an insert and every rule's PolicyId set to that Id.
        /// </summary>
        public ProhibitingPolicy UpsertPolicy(ProhibitingPolicy policy)
        {
            if (policy == null) return null;
            
            using var dbConnection = GetConnection();
            // An Id above zero is treated as an existing row and updated in place. If no row has
            // that Id, nothing changes and no error is raised. Zero or negative ids take the
            // INSERT branch, and the generated Id from RETURNING is written back onto the policy.
            if (policy.Id > 0)
            {
                dbConnection.Execute(@"UPDATE public.""ProhibitingPolicies"" SET 
                                    ""Name"" = :Name, 
                                    ""Description"" = :Description, 
                                    ""CustomerId"" = :CustomerId, 
                                    ""ExcludeForSelectedMembers"" = :ExcludeForSelectedMembers, 
                                    ""NetworkScope"" = :NetworkScope 
                                    WHERE ""Id"" = :Id ;",
                    new { Id = policy.Id, Name = policy.Name, Description = policy.Description, CustomerId = policy.CustomerId, ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers, NetworkScope = (int)policy.NetworkScope.GetValueOrDefault() });
            }
            else
                policy.Id = dbConnection.ExecuteScalar<long>(@"INSERT INTO public.""ProhibitingPolicies""  (""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"", ""NetworkScope"")
                                    VALUES(
                                        :Name, :Description, :CustomerId, :ExcludeForSelectedMembers, :NetworkScope
                                    )
                                    RETURNING ""Id"";",
                new { Name = policy.Name, Description = policy.Description, CustomerId = policy.CustomerId, ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers, NetworkScope = (int)policy.NetworkScope.GetValueOrDefault() });

            // A null or empty Prohibitions collection leaves the stored rules untouched. A
            // non-empty one replaces them completely: every existing rule of the policy is
            // deleted, then each given rule is upserted. These steps each use their own
            // connection, not dbConnection.
            if (policy.Prohibitions != null && policy.Prohibitions.Count > 0)
            {
                DeleteAllPolicyProhibitions(policy.Id);
                foreach (var prohibition in policy.Prohibitions)
                    prohibition.PolicyId = policy.Id;
                UpsertProhibitionsCollection(policy.Prohibitions);
            }

            return policy;
        }

        /// <summary>
        /// Returns the policies of every customer, each with its rules loaded through
        /// GetProhibitionsByPolicy.
        /// </summary>
        public ICollection<ProhibitingPolicy> GetAllPolicies()
        {
            using var dbConnection = GetConnection();
            var result = dbConnection.Query<ProhibitingPolicy>(SelectPolicies).ToList();
            foreach (var policy in result)
                policy.Prohibitions = GetProhibitionsByPolicy(policy.Id);
            return result;
        }
        /// <summary>
        /// True when some other policy already has exactly this name. Passing a policy's own Id
        /// lets an update keep its name. Example: if policy 5 is named A, then
        /// IsPolicyNameTaken("A", 5) is false, while IsPolicyNameTaken("A") checks every row whose
        /// Id is not 0 and returns true.
        /// </summary>
        public bool IsPolicyNameTaken(string name, long excludePolicyId = 0L)
        {
            using var dbConnection = GetConnection();
            return dbConnection.ExecuteScalar<bool>(@"SELECT EXISTS (SELECT 1 FROM public.""ProhibitingPolicies"" WHERE ""Name"" = :Name AND ""Id"" <> :ExcludePolicyId);", new { Name = name, ExcludePolicyId = excludePolicyId });
        }

        /// <summary>
        /// Returns null when no row has this Id. Rules are loaded only for a policy that was found.
        /// </summary>
        public ProhibitingPolicy GetPolicyById(long id)
        {
            using var dbConnection = GetConnection();
            var result = dbConnection.QueryFirstOrDefault<ProhibitingPolicy>(@"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"", ""NetworkScope"" FROM public.""ProhibitingPolicies"" WHERE ""Id"" = :Id", new { Id = id });
            if (result != null)
                result.Prohibitions = GetProhibitionsByPolicy(id);
            return result;
        }

        public ICollection<ProhibitingPolicy> GetPolicies(long customerId = 0L)
        {
            string sql;
                        
            // A customerId of 0 means no customer filter. The CustomerId parameter is still passed
            // to the unfiltered query but is not referenced there.
            if (customerId != 0)
                sql = @"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"", ""NetworkScope"" FROM public.""ProhibitingPolicies"" WHERE ""CustomerId"" = :CustomerId";else
                sql = SelectPolicies;
            using var dbConnection = GetConnection();
            var result = dbConnection.Query<ProhibitingPolicy>(sql, new { CustomerId = customerId }).ToList();
            foreach (var policy in result)
                policy.Prohibitions = GetProhibitionsByPolicy(policy.Id);
            return result;
        }

        public void DeletePolicy(long id)
        {
            using var dbConnection = GetConnection();            
            // The three deletes run as one batched command, member and rule rows first and the
            // policy row last. An unknown Id deletes nothing.
            dbConnection.Execute(@"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :Id; DELETE FROM public.""ProhibitingPoliciesRules"" WHERE ""PolicyId"" = :Id; DELETE FROM public.""ProhibitingPolicies"" WHERE ""Id"" = :Id;", new { Id = id } );
        }

        /// <summary>
        /// Returns an empty list when the policy has no members.
        /// </summary>
        public ICollection<ProhibitingPolicyMember> GetMembers(long policyId)
        {
            var sql = SelectMembers + @"
                            WHERE ""PolicyId"" = :PolicyId";
            using var dbConnection = GetConnection();
            var result = dbConnection.Query<ProhibitingPolicyMember>(sql, new { PolicyId = policyId }).ToList();
            return result;

        }

        public void AddMembers(IEnumerable<ProhibitingPolicyMember> members)
        {
            // Null or empty input returns before any connection is opened.
            if (members == null) return;
            var list = members.ToList();
            if (list.Count == 0) return;

            using var dbConnection = GetConnection();
            // Each member is inserted by its own statement. ON CONFLICT DO NOTHING skips a member
            // that already exists with the same policy, entity id and type, so adding it twice
            // leaves one row.
            foreach (var member in list)
                dbConnection.Execute(@"INSERT INTO public.""ProhibitingPoliciesMembers"" (""PolicyId"", ""EntityId"", ""EntityType"") VALUES( :PolicyId, :EntityId, :EntityType ) ON CONFLICT (""PolicyId"", ""EntityId"", ""EntityType"") DO NOTHING;",
                    new { PolicyId = member.PolicyId, EntityId = member.EntityId, EntityType = (int)member.EntityType });
        }

        /// <summary>
        /// Removes every member of the policy, whatever its entity type.
        /// </summary>
        public void DeleteMembers(long policyId)
        {
            using var dbConnection = GetConnection();
            dbConnection.Execute(@"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId", new { PolicyId = policyId });
        }

        /// <summary>
        /// Removes only members of the given entity type whose ids are listed. A null or empty list
        /// returns without touching the database.
        /// </summary>
        public void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType)
        {
            var idList = entityIds?.ToList();
            if (idList == null || idList.Count == 0) return;

            // The ids are long values joined into the IN list, so [3, 7] becomes IN (3,7). Policy
            // id and entity type are bound as parameters.
            var sql = @"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId AND ""EntityType"" = :EntityType AND ""EntityId"" IN (" + string.Join(",", idList) + ")";
            using var dbConnection = GetConnection();
            dbConnection.Execute(sql, new { PolicyId = policyId, EntityType = (int)entityType });
        }

        /// <summary>
        /// Every policy read calls this once per policy to fill Prohibitions. It returns an empty
        /// list when the policy has no rules.
        /// </summary>
        public ICollection<ProhibitingPolicyRule> GetProhibitionsByPolicy(long policyId)
        {            
            var sql = SelectRules + @"
                            WHERE ""PolicyId"" = :PolicyId";
            using var dbConnection = GetConnection();
            var result = dbConnection.Query<ProhibitingPolicyRule>(sql, new { PolicyId = policyId }).ToList();
            return result;
        }

        /// <summary>
        /// Throws ArgumentNullException for null. On conflict only RuleParamsJson is overwritten,
        /// and the instance is returned unchanged.
        /// </summary>
        public ProhibitingPolicyRule UpsertProhibition(ProhibitingPolicyRule prohibition)
        {
            ArgumentNullException.ThrowIfNull(prohibition, nameof(prohibition));

            using var dbConnection = GetConnection();

            // Выполняем UPSERT, используя PK политики, модуля, типа сущности и типа действия
            dbConnection.Execute(
                @"INSERT INTO public.""ProhibitingPoliciesRules"" (""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"")
                      VALUES( :PolicyId, :Module, :EntityType, :ActionType, :RuleParamsJson )
                      ON CONFLICT (""PolicyId"", ""Module"", ""EntityType"", ""ActionType"")
                      DO UPDATE SET ""RuleParamsJson"" = EXCLUDED.""RuleParamsJson"";",
                new
                {
                    PolicyId = prohibition.PolicyId,  
                    Module = (int)prohibition.Module,
                    EntityType = prohibition.EntityType.HasValue ? (int)prohibition.EntityType.Value : 0, //пустой тип сущности
                    ActionType = prohibition.ActionType,
                    prohibition.RuleParamsJson
                });

            return prohibition;
        }

        /// <summary>
        /// Rules are upserted one at a time, each on its own connection and with no transaction. If
        /// one fails partway, the rules before it stay written. Returns a new list holding the same
        /// instances.
        /// </summary>
        public ICollection<ProhibitingPolicyRule> UpsertProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions)
        {
            ArgumentNullException.ThrowIfNull(prohibitions, nameof(prohibitions));

            return [.. prohibitions.Select(UpsertProhibition)];
        }

        public ProhibitingPolicyRule DeleteProhibition(ProhibitingPolicyRule prohibition)
        {
            // Any of these conditions throws ApiException with BadRequest before a connection is
            // opened: null input, PolicyId below 1, null EntityType, or ActionType 0. Module is
            // not checked.
            if (prohibition == null ||
                prohibition.PolicyId < 1 ||
                prohibition.EntityType == null ||
                prohibition.ActionType == 0)
            { throw new ApiException(ApiStatusCode.BadRequest, (int)ProhibitingPoliciesErrorCodes.ProhibitingPersistenceError, "Invalid prohibiting params."); }

            using var dbConnection = GetConnection();

            // Выполняем удаление, используя PK политики, модуля, типа сущности и типа действия            
            dbConnection.Execute(
                @"DELETE FROM public.""ProhibitingPoliciesRules"" WHERE ""PolicyId"" = :PolicyId AND ""Module"" = :Module AND ""EntityType"" = :EntityType AND ""ActionType"" = :ActionType ",
                new
                {
                    PolicyId = prohibition.PolicyId,
                    Module = prohibition.Module,
                    EntityType = prohibition.EntityType,
                    ActionType = prohibition.ActionType
                });

            return prohibition;
        }

        public ICollection<ProhibitingPolicyRule> DeleteProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions)
        {                        
            // Null throws ApiException and an empty collection is returned as is. Otherwise each
            // rule is deleted in order, so the first invalid rule throws after the earlier ones
            // are already gone.
            if (prohibitions == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int)ProhibitingPoliciesErrorCodes.ProhibitingPersistenceError, "Invalid prohibiting params.");
            if (prohibitions.Count == 0)
                return prohibitions;
            return [.. prohibitions.Select(DeleteProhibition)];
        }

        public ICollection<ProhibitingPolicyRule> DeleteAllPolicyProhibitions(long policyId)
        {
            // Ids below 1 throw ApiException. UpsertPolicy relies on this running only after a
            // policy has a positive Id.
            if (policyId < 1)
                throw new ApiException(ApiStatusCode.BadRequest, (int)ProhibitingPoliciesErrorCodes.ProhibitingPersistenceError, "Invalid policy id.");

            using var dbConnection = GetConnection();

            // RETURNING hands back the deleted rows, so the caller receives the removed rules, or
            // an empty list if there were none. UpsertPolicy ignores this result.
            var result = dbConnection.Query<ProhibitingPolicyRule>(
                            @"DELETE FROM public.""ProhibitingPoliciesRules"" WHERE ""PolicyId"" = :PolicyId RETURNING ""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"";",
                             new { PolicyId = policyId } ).ToList();
            return result;
        }

    }
}

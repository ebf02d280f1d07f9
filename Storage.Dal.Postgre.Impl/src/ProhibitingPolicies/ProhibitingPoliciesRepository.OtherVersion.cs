/*
 * Stores prohibiting policies, their members and their rules in three PostgreSQL tables through
 * Dapper, and maps rows back to ProhibitingPolicy, ProhibitingPolicyMember and
 * ProhibitingPolicyRule objects. Policy reads attach rules by calling GetProhibitionsByPolicy once
 * for each policy returned. UpsertPolicy writes the policy row first and then replaces its rules
 * through DeleteAllPolicyProhibitions and UpsertProhibitionsCollection. Every method, including
 * one called from inside another, gets its own connection from GetConnection, and none of the
 * shown code opens a transaction. Enum fields of members and rules are cast to int when inserted.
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
    /// <summary>
    /// Репозиторий политик запрета
    /// </summary>
    public sealed class ProhibitingPoliciesRepository: RepositoryBase, IProhibitingPoliciesRepository
    {
        #region Queryes
        // Selects
        private const string SelectPolicies = @"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"" FROM public.""ProhibitingPolicies"" ";

        private const string SelectMembers = @"SELECT ""PolicyId"", ""EntityId"", ""EntityType"" FROM public.""ProhibitingPoliciesMembers"" ";

        private const string SelectRules = @"SELECT ""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"" FROM public.""ProhibitingPoliciesRules"" ";

        #endregion Queryes

        /// <summary>
        /// Создание репозитория политик запрета
        /// </summary>
        /// <param name="connectionProvider">Провайдер подключений для репозиториев</param>
        public ProhibitingPoliciesRepository(IConnectionProvider connectionProvider): base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {}

        #region Policies methods

        /// <inheritdoc cref="IProhibitingPoliciesRepository.UpsertPolicy(ProhibitingPolicy)"/>
        public ProhibitingPolicy UpsertPolicy(ProhibitingPolicy policy)
        {
            // A null policy is not an error here: the caller gets null back and nothing is
            // written.
            if (policy == null)
                return null;

            using (var con = GetConnection())
            {
                // The Id decides the path: any positive Id updates the existing row, and zero or a
                // negative Id inserts a new one. An update whose Id matches no row changes nothing
                // and raises no error.
                if (policy.Id > 0)
                {
                    con.Execute(@"UPDATE public.""ProhibitingPolicies"" SET ""Name"" = :Name, ""Description"" = :Description, ""CustomerId"" = :CustomerId, ""ExcludeForSelectedMembers"" = :ExcludeForSelectedMembers " +
                            @" WHERE ""Id"" = :Id ;",
                            new { policy.Id, policy.Name, policy.Description, policy.CustomerId, policy.ExcludeForSelectedMembers });
                }
                else
                {
                    // RETURNING "Id" hands back the key generated by the database, and it is
                    // written into the caller's object. For example, a new policy with Id 0 comes
                    // back with the stored key, such as 15.
                    policy.Id = con.ExecuteScalar<long>(
                            @"INSERT INTO public.""ProhibitingPolicies"" (""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"") " +
                            @"VALUES( :Name, :Description, :CustomerId, :ExcludeForSelectedMembers ) RETURNING ""Id""; ",
                            new { policy.Name, policy.Description, policy.CustomerId, policy.ExcludeForSelectedMembers });
                }
                // Rules are replaced only when the list has items. A null or empty Prohibitions
                // list leaves the policy's existing rules untouched, so it cannot be used to clear
                // them.
                if (policy.Prohibitions != null && policy.Prohibitions.Count > 0)
                {
                    // The old rules are deleted before the new ones are written, so rules missing
                    // from the incoming list do not survive.
                    DeleteAllPolicyProhibitions(policy.Id);
                    foreach (var rule in policy.Prohibitions)
                    {
                        // Each rule is bound to the saved policy's key before writing, so a
                        // freshly inserted policy (e.g. key 15) gets rules with PolicyId 15
                        // whatever they carried before.
                        rule.PolicyId = policy.Id;
                    }
                    UpsertProhibitionsCollection(policy.Prohibitions);
                }

                // The same instance is returned, now carrying the database key and its rules'
                // PolicyId values.
                return policy;
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.GetAllPolicies()"/>
        public ICollection<ProhibitingPolicy> GetAllPolicies()
        {
            using (var con = GetConnection())
            {
                // ToList materializes the policies before the loop, because each policy then
                // triggers its own rules query (N policies mean N + 1 queries). Only Prohibitions
                // is filled in; members are not loaded.
                var result = con.Query<ProhibitingPolicy>(SelectPolicies).ToList();
                foreach (var policy in result)
                {
                    policy.Prohibitions = GetProhibitionsByPolicy(policy.Id);
                }
                return result;
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.GetPolicyById(long)"/>
        public ProhibitingPolicy GetPolicyById(long id)
        {
            using (var con = GetConnection())
            {
                var result = con.QueryFirstOrDefault<ProhibitingPolicy>(@"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"" FROM public.""ProhibitingPolicies"" WHERE ""Id"" = :Id",
                    new { id });
                // When no row matches, null is returned and no rules query is made.
                if (result != null)
                {
                    result.Prohibitions = GetProhibitionsByPolicy(id);
                }
                return result;
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.GetPolicies(long)"/>
        public ICollection<ProhibitingPolicy> GetPolicies(long customerId = 0)
        {
            var query = @"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""ExcludeForSelectedMembers"" " +
                         "FROM public.\"ProhibitingPolicies\" " +
                         "WHERE \"CustomerId\" = :CustomerId";
            using (var con = GetConnection())
            {
                // A customerId of 0 means no filter: the shared SelectPolicies query returns
                // policies for every customer. Any other value returns only that customer's
                // policies, possibly none.
                var result = con.Query<ProhibitingPolicy>(customerId == 0 ? SelectPolicies : query, new { customerId }).ToList();
                foreach (var policy in result)
                {
                    policy.Prohibitions = GetProhibitionsByPolicy(policy.Id);
                }
                return result;
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeletePolicy(long)"/>
        public void DeletePolicy(long id)
        {
            using (var con = GetConnection())
            {
                // Three statements run in one command with a single bound Id. Member rows and rule
                // rows for the policy are removed before the policy row itself. An unknown Id
                // deletes nothing and raises no error.
                con.Execute(@"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :Id; " +
                             @"DELETE FROM public.""ProhibitingPoliciesRules"" WHERE ""PolicyId"" = :Id; " +
                             @"DELETE FROM public.""ProhibitingPolicies"" WHERE ""Id"" = :Id;", new { id });
            }
        }
        #endregion Policies methods

        #region Members methods

        /// <inheritdoc cref="IProhibitingPoliciesRepository.GetMembers(long)"/>
        public ICollection<ProhibitingPolicyMember> GetMembers(long policyId)
        {
            const string getQuery = @"SELECT ""PolicyId"", ""EntityId"", ""EntityType"" FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId";
            using (var con = GetConnection())
            {
                // Returns an empty list when the policy has no members or does not exist.
                return con.Query<ProhibitingPolicyMember>(getQuery, new { policyId }).ToList();
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.AddMembers(IEnumerable{ProhibitingPolicyMember})"/>
        public void AddMembers(IEnumerable<ProhibitingPolicyMember> members)
        {
            if (members == null)
                return;

            // The input is enumerated once into a list, so a lazy sequence is not re-run, and a
            // null or empty input returns without requesting a connection.
            var list = members.ToList();
            if (list.Count == 0)
                return;

            using (var con = GetConnection())
            {
                foreach (var item in list)
                {
                    // Each member is inserted by its own statement. ON CONFLICT DO NOTHING on the
                    // (PolicyId, EntityId, EntityType) triple silently skips members that already
                    // exist, including repeats within the same input.
                    con.Execute(@"INSERT INTO public.""ProhibitingPoliciesMembers"" (""PolicyId"", ""EntityId"", ""EntityType"") VALUES( :PolicyId, :EntityId, :EntityType ) " +
                                "ON CONFLICT (\"PolicyId\", \"EntityId\", \"EntityType\") DO NOTHING;",
                        new { item.PolicyId, item.EntityId, EntityType = (int)item.EntityType });
                }
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeleteMembers(long)"/>
        public void DeleteMembers(long policyId)
        {
            using (var con = GetConnection())
            {
                con.Execute(@"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId", new { policyId });
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeleteMembers(long, IEnumerable{long}, EntityTypes)"/>
        public void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType)
        {
            var idsList = entityIds?.ToList();
            if (idsList == null || idsList.Count == 0)
                return;

            // The ids are joined into the SQL text, while the policy id and entity type are bound
            // as parameters. For example, ids [3, 7] produce "IN (3,7)".
            var sql = @"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId AND ""EntityType"" = :EntityType AND ""EntityId"" IN (" +
                        string.Join(",", idsList) + ")";
            using (var con = GetConnection())
            {
                con.Execute(sql, new { policyId, EntityType = (int)entityType });
            }
        }
        #endregion Members methods

        #region Prohibitions methods

        /// <inheritdoc cref="IProhibitingPoliciesRepository.GetProhibitionsByPolicy(long)"/>
        public ICollection<ProhibitingPolicyRule> GetProhibitionsByPolicy(long policyId)
        {
            const string query = @"SELECT ""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"" FROM public.""ProhibitingPoliciesRules"" " +
                                  " WHERE \"PolicyId\" = :PolicyId";

            using (var con = GetConnection())
            {
                // An empty list means the policy has no rules. Callers such as GetAllPolicies
                // assign this directly to Prohibitions.
                return con.Query<ProhibitingPolicyRule>(query, new { policyId }).ToList();
            }
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.UpsertProhibition(ProhibitingPolicyRule)"/>
        public ProhibitingPolicyRule UpsertProhibition(ProhibitingPolicyRule prohibition)
        {
            ArgumentNullException.ThrowIfNull(prohibition);

            using var con = GetConnection();
            // ON CONFLICT on (PolicyId, Module, EntityType, ActionType) makes this an upsert. An
            // existing rule with the same four values keeps its row and only gets the new
            // RuleParamsJson. PostgreSQL needs a unique constraint on exactly these columns for
            // this clause to work.
            con.Execute(
                @"INSERT INTO public.""ProhibitingPoliciesRules"" (""PolicyId"", ""Module"", ""EntityType"", ""ActionType"", ""RuleParamsJson"") " +
                @"VALUES( :PolicyId, :Module, :EntityType, :ActionType, :RuleParamsJson ) " +
                @"ON CONFLICT (""PolicyId"", ""Module"", ""EntityType"", ""ActionType"") " +
                @"DO UPDATE SET ""RuleParamsJson"" = EXCLUDED.""RuleParamsJson"";",
                new
                {
                    prohibition.PolicyId,
                    Module = (int)prohibition.Module,
                    EntityType = (int)(prohibition.EntityType ?? 0),
                    prohibition.ActionType,
                    prohibition.RuleParamsJson
                });

            // The input object is returned unchanged; nothing is read back from the database.
            return prohibition;
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.UpsertProhibitionsCollection(ICollection{ProhibitingPolicyRule})"/>
        public ICollection<ProhibitingPolicyRule> UpsertProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions)
        {
            ArgumentNullException.ThrowIfNull(prohibitions);

            // Rules are written one by one in input order. If an item is null,
            // ArgumentNullException is thrown part-way, and the items already written stay stored.
            var list = new List<ProhibitingPolicyRule>(prohibitions.Count);
            foreach (var item in prohibitions)
                list.Add(UpsertProhibition(item));

            return list;
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeleteProhibition(ProhibitingPolicyRule)"/>
        public ProhibitingPolicyRule DeleteProhibition(ProhibitingPolicyRule prohibition)
        {
            // Module is not validated, but the rule's policy, entity type and action must be set.
            // A rule whose EntityType is null, or whose ActionType is 0, is rejected with a
            // BadRequest ApiException before any connection is requested.
            if (prohibition == null || prohibition.PolicyId < 1 || prohibition.EntityType == null || prohibition.ActionType == 0)
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.InvalidProhibitingParams, "Invalid prohibiting params.");

            using var con = GetConnection();
            con.Execute(
                @"DELETE FROM public.""ProhibitingPoliciesRules"" WHERE ""PolicyId"" = :PolicyId AND ""Module"" = :Module " +
                @"AND ""EntityType"" = :EntityType AND ""ActionType"" = :ActionType ",
                new
                {
                    prohibition.PolicyId, prohibition.Module, prohibition.EntityType, prohibition.ActionType,
                });
            // The input is returned whether or not a row matched, so the result does not show that
            // anything was deleted.
            return prohibition;
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeleteProhibitionsCollection(ICollection{ProhibitingPolicyRule})"/>
        public ICollection<ProhibitingPolicyRule> DeleteProhibitionsCollection(ICollection<ProhibitingPolicyRule> prohibitions)
        {
            // A null collection gets the same BadRequest ApiException as an invalid single rule,
            // not an ArgumentNullException.
            if (prohibitions == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.InvalidProhibitingParams, "Invalid prohibiting params.");

            if (prohibitions.Count == 0)
                return prohibitions;

            // ToList runs the deletes immediately and in order. The first invalid rule throws, and
            // the deletes already made remain.
            return prohibitions.Select(DeleteProhibition).ToList();
        }

        /// <inheritdoc cref="IProhibitingPoliciesRepository.DeleteAllPolicyProhibitions(long)"/>
        public ICollection<ProhibitingPolicyRule> DeleteAllPolicyProhibitions(long policyId)
        {
            // Ids below 1 are rejected. UpsertPolicy relies on this being called only after the
            // policy has a database key.
            if (policyId < 1)
                throw new ApiException(ApiStatusCode.BadRequest, (int)ApiErrorCode.InvalidProhibitingParams, "Invalid policy id.");

            using var con = GetConnection();
            // DELETE ... RETURNING yields the removed rows, so Query maps them into rule objects.
            // An empty list means the policy had no rules.
            return con.Query<ProhibitingPolicyRule>(
                "DELETE FROM public.\"ProhibitingPoliciesRules\" WHERE \"PolicyId\" = :PolicyId " +
                "RETURNING \"PolicyId\", \"Module\", \"EntityType\", \"ActionType\", \"RuleParamsJson\";",
                new { policyId })
                .ToList();
        }
        #endregion Prohibitions methods
    }
}

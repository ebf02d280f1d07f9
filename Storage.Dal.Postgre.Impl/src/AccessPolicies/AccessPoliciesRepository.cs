/*
 * Stores access policies and their member lists in PostgreSQL through Dapper, with each method
 * opening its own short-lived connection from the base class. A policy is written by an upsert
 * that picks insert or update from its Id, and is read in full, by Id or by customer. Members are
 * added one row per statement, with duplicates skipped, and are removed either per policy or per
 * set of entities of one type. Deleting a policy removes its members in the same command, so no
 * member row outlives its policy through this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Dal.AccessPolicies.Models;
using Storage.Server.Dal.AccessPolicies.Repositories;


namespace Storage.Dal.Postgre.Impl.AccessPolicies
{
    /// <summary>
    /// Access policies and their members, in the shape of ProhibitingPoliciesRepository: a policy row
    /// whose rules are JSON text, and member rows keyed by policy, entity and entity type.
    /// </summary>
    public sealed class AccessPoliciesRepository : RepositoryBase, IAccessPoliciesRepository
    {
        /// <summary>
        /// Both select prefixes end with a space so that a WHERE clause can be appended directly.
        /// Their column names match the model properties that Dapper fills.
        /// </summary>
        private const string SelectPolicies = @"SELECT ""Id"", ""Name"", ""Description"", ""CustomerId"", ""AccessPolicyRulesJson"" FROM public.""AccessPolicies"" ";
        private const string SelectMembers = @"SELECT ""PolicyId"", ""EntityId"", ""EntityType"" FROM public.""AccessPoliciesMembers"" ";

        public AccessPoliciesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        /// <summary>
        /// An Id above zero means update, otherwise insert and take the generated Id; the same
        /// object is returned with Id filled in.
        /// </summary>
        public AccessPolicy UpsertPolicy(AccessPolicy policy)
        {
            // A null policy returns null without opening a connection.
            if (policy == null) return null;

            using var dbConnection = GetConnection();
            var parameters = new { policy.Id, policy.Name, policy.Description, policy.CustomerId, policy.AccessPolicyRulesJson };
            // An Id of zero or below takes the insert branch, and the value from RETURNING
            // replaces it. An Id above zero that matches no row updates nothing and comes back
            // unchanged.
            if (policy.Id > 0)
            {
                dbConnection.Execute(@"UPDATE public.""AccessPolicies"" SET 
                                    ""Name"" = :Name, 
                                    ""Description"" = :Description, 
                                    ""CustomerId"" = :CustomerId, 
                                    ""AccessPolicyRulesJson"" = :AccessPolicyRulesJson 
                                    WHERE ""Id"" = :Id ;", parameters);
            }
            else
                policy.Id = dbConnection.ExecuteScalar<long>(@"INSERT INTO public.""AccessPolicies""  (""Name"", ""Description"", ""CustomerId"", ""AccessPolicyRulesJson"")
                                    VALUES(
                                        :Name, :Description, :CustomerId, :AccessPolicyRulesJson
                                    )
                                    RETURNING ""Id"";", parameters);

            return policy;
        }

        public ICollection<AccessPolicy> GetAllPolicies()
        {
            using var dbConnection = GetConnection();
            return dbConnection.Query<AccessPolicy>(SelectPolicies).ToList();
        }

        public AccessPolicy GetPolicyById(long id)
        {
            using var dbConnection = GetConnection();
            // QueryFirstOrDefault yields null when no policy has the Id.
            return dbConnection.QueryFirstOrDefault<AccessPolicy>(SelectPolicies + @"WHERE ""Id"" = :Id", new { Id = id });
        }

        public ICollection<AccessPolicy> GetPoliciesByCustomerId(long customerId)
        {
            using var dbConnection = GetConnection();
            return dbConnection.Query<AccessPolicy>(SelectPolicies + @"WHERE ""CustomerId"" = :CustomerId", new { CustomerId = customerId }).ToList();
        }

        public void DeletePolicy(long id)
        {
            using var dbConnection = GetConnection();
            // Members are deleted before the policy row, in one command sent together.
            dbConnection.Execute(@"DELETE FROM public.""AccessPoliciesMembers"" WHERE ""PolicyId"" = :Id; DELETE FROM public.""AccessPolicies"" WHERE ""Id"" = :Id;", new { Id = id });
        }

        public ICollection<AccessPolicyMember> GetMembers(long policyId)
        {
            using var dbConnection = GetConnection();
            return dbConnection.Query<AccessPolicyMember>(SelectMembers + @"WHERE ""PolicyId"" = :PolicyId", new { PolicyId = policyId }).ToList();
        }

        /// <summary>
        /// A member already stored for the same policy, entity and type is left as it is.
        /// </summary>
        public void AddMembers(IEnumerable<AccessPolicyMember> members)
        {
            if (members == null) return;
            // The input is enumerated once here, so a lazy sequence is not run again for the count
            // and then for the loop.
            var list = members.ToList();
            if (list.Count == 0) return;

            using var dbConnection = GetConnection();
            // Each member is a separate statement on the same connection, with no transaction
            // around them, so if one fails the members sent before it stay stored. The enum is
            // sent as its int value to match the integer column.
            foreach (var member in list)
                dbConnection.Execute(@"INSERT INTO public.""AccessPoliciesMembers"" (""PolicyId"", ""EntityId"", ""EntityType"") VALUES( :PolicyId, :EntityId, :EntityType ) ON CONFLICT (""PolicyId"", ""EntityId"", ""EntityType"") DO NOTHING;",
                    new { member.PolicyId, member.EntityId, EntityType = (int)member.EntityType });
        }

        public void DeleteMembers(long policyId)
        {
            using var dbConnection = GetConnection();
            dbConnection.Execute(@"DELETE FROM public.""AccessPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId", new { PolicyId = policyId });
        }

        public void DeleteMembers(long policyId, IEnumerable<long> entityIds, EntityTypes entityType)
        {
            // ToArray gives Npgsql an array to bind as one parameter for ANY. Only members of the
            // given entity type are removed, so the same ids stored under another type stay.
            var idList = entityIds?.ToArray();
            // A null or empty id list does nothing.
            if (idList == null || idList.Length == 0) return;

            using var dbConnection = GetConnection();
            dbConnection.Execute(@"DELETE FROM public.""AccessPoliciesMembers"" WHERE ""PolicyId"" = :PolicyId AND ""EntityType"" = :EntityType AND ""EntityId"" = ANY(:EntityIds)",
                new { PolicyId = policyId, EntityType = (int)entityType, EntityIds = idList });
        }
    }
}

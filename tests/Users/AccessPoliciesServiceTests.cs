/*
 * Runs AccessPoliciesService over the PostgreSQL repository. A blank name is refused, a policy is
 * created, and a batch of members is checked as a whole before anything is written. A valid batch
 * is then stored, and members are removed by entity id and type. The finally block deletes the
 * policy even when an assertion fails.
 */
using Storage.Dal.Postgre.Impl.AccessPolicies;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Dal.AccessPolicies.Models;
using Storage.Server.Services.Impl.AccessPolicies;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Users;

public class AccessPoliciesServiceTests
{
    [Fact]
    public void MembersAreCheckedAsABatchThenStoredAndRemovedByEntity()
    {
        var service = new AccessPoliciesService(new AccessPoliciesRepository(Database.Provider));
        // A name of only whitespace is refused with BadRequest before anything is stored.
        Assert.Equal(ApiStatusCode.BadRequest,
            Assert.Throws<ApiException>(() => service.AddPolicy(new AccessPolicy { Name = " ", CustomerId = 1 })).Code);

        // The Guid suffix keeps this run's policy name apart from others in the shared database.
        var policy = service.AddPolicy(new AccessPolicy { Name = "policy-" + Guid.NewGuid().ToString("N"), CustomerId = 1 });
        try
        {
            Assert.True(policy.Id > 0);

            // One member without a type rejects the whole batch, so nothing is written.
            var batch = new[]
            {
                new AccessPolicyMember { PolicyId = policy.Id, EntityId = 11, EntityType = EntityTypes.User },
                new AccessPolicyMember { PolicyId = policy.Id, EntityId = 12, EntityType = EntityTypes.None },
            };
            Assert.Equal(ApiStatusCode.BadRequest, Assert.Throws<ApiException>(() => service.AddMembers(batch)).Code);
            Assert.Empty(service.GetMembers(policy.Id));

            // Entity 11 appears twice with different types and all three rows are kept, so a
            // member is told apart by its id and type together.
            service.AddMembers(new[]
            {
                new AccessPolicyMember { PolicyId = policy.Id, EntityId = 11, EntityType = EntityTypes.User },
                new AccessPolicyMember { PolicyId = policy.Id, EntityId = 12, EntityType = EntityTypes.User },
                new AccessPolicyMember { PolicyId = policy.Id, EntityId = 11, EntityType = EntityTypes.Role },
            });
            Assert.Equal(3, service.GetMembers(policy.Id).Count);

            Assert.Equal(ApiStatusCode.BadRequest,
                Assert.Throws<ApiException>(() => service.DeleteMembers(policy.Id, new long[] { 11 }, EntityTypes.None)).Code);
            // Of the three members only (11, User) matches, so (12, User) and (11, Role) remain
            // and the count below is 2.
            service.DeleteMembers(policy.Id, new long[] { 11 }, EntityTypes.User);
            var left = service.GetMembers(policy.Id);
            Assert.Equal(2, left.Count);
            Assert.DoesNotContain(left, x => x.EntityId == 11 && x.EntityType == EntityTypes.User);
        }
        finally
        {
            service.DeletePolicy(policy.Id);
        }
    }
}

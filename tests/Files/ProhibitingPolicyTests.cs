/*
 * Checks prohibiting policies through the real ProhibitingPoliciesService on PostgreSQL.
 * CreateService builds a small Autofac container that holds only the disk module's parameter
 * service and the validation service, so only disk rules can be validated. The first test adds a
 * file share rule and checks what is stored, then checks that a duplicate name, a rule on the
 * wrong entity type and an unknown action are each refused. The second checks that a failing
 * update leaves the stored name unchanged. Each test deletes the policy it created in a finally
 * block.
 */
using Autofac;
using Storage.Dal.Postgre.Impl.Categories;
using Storage.Dal.Postgre.Impl.ProhibitingPolicies;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.Impl.ProhibitingPolicies;
using Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Files;

public class ProhibitingPolicyTests
{
    /// <summary>
    /// The parameter service is keyed by Modules.Disk, so the validation service can find it by
    /// module. The repositories are created directly rather than resolved from the container.
    /// </summary>
    private static ProhibitingPoliciesService CreateService()
    {
        var builder = new ContainerBuilder();
        builder.RegisterType<DiskProhibitingPolicyModuleValidationParamsService>()
            .Keyed<IProhibitingPolicyModuleValidationParamsService>(Modules.Disk);
        builder.RegisterType<ProhibitingPolicyValidationService>().As<IProhibitingPolicyValidationService>();
        var container = builder.Build();

        return new ProhibitingPoliciesService(
            new ProhibitingPoliciesRepository(Database.Provider),
            container.Resolve<IProhibitingPolicyValidationService>(),
            new CategoryRepository(Database.Provider));
    }

    /// <summary>
    /// Builds a disk-module rule for the given entity type and action code, with the given
    /// parameters, or an empty list when none are passed.
    /// </summary>
    private static ProhibitingPolicyRule Rule(EntityTypes entityType, int action, params ModuleActionEntityParam[] ruleParams) => new()
    {
        Module = Modules.Disk,
        EntityType = entityType,
        ActionType = action,
        RuleParams = ruleParams.ToList()
    };

    [Fact]
    public void ShareRuleIsStoredWithOnlyTheCatalogueValuesAndBadRulesAreRejected()
    {
        using var service = CreateService();
        // A random customer id in a high range, so the customer's policy list holds the one added
        // here.
        var customerId = Random.Shared.NextInt64(1_000_000, 9_000_000);
        var name = "policy-" + Guid.NewGuid().ToString("N");

        var created = service.AddPolicy(new ProhibitingPolicy
        {
            Name = name,
            CustomerId = customerId,
            Prohibitions = new List<ProhibitingPolicyRule>
            {
                Rule(EntityTypes.File, ProhibitionActionTypes.Disk.ShareAccessRule,
                    new ModuleActionEntityParam
                    {
                        ParamType = ProhibitionParamTypes.DirectoryType,
                        InputType = ProhibitingParamInputTypes.Checkbox,
                        Value = new List<DirectoryType> { DirectoryType.MyDocument, DirectoryType.Private, DirectoryType.Photo }
                    },
                    new ModuleActionEntityParam
                    {
                        ParamType = ProhibitionParamTypes.AccessType,
                        InputType = ProhibitingParamInputTypes.Checkbox,
                        Value = new List<AccessType> { AccessType.CanDownload, AccessType.Write }
                    })
            }
        });

        try
        {
            Assert.True(created.Id > 0);

            // Stored in PostgreSQL with the values outside the share entry of the catalogue dropped.
            var rule = Assert.Single(service.GetProhibitionsByPolicy(created.Id));
            Assert.Equal(ProhibitionActionTypes.Disk.ShareAccessRule, rule.ActionType);
            var folders = rule.RuleParams.Single(p => p.ParamType == ProhibitionParamTypes.DirectoryType);
            // Private is dropped from the folder types and the rest keep their order: MyDocument,
            // Photo.
            Assert.Equal(new[] { DirectoryType.MyDocument, DirectoryType.Photo }, folders.GetValue<List<DirectoryType>>());
            var access = rule.RuleParams.Single(p => p.ParamType == ProhibitionParamTypes.AccessType);
            // Of CanDownload and Write, only CanDownload survives.
            Assert.Equal(new[] { AccessType.CanDownload }, access.GetValue<List<AccessType>>());
            Assert.Contains(service.GetPoliciesByCustomerId(customerId), p => p.Id == created.Id);

            // The same name again is a conflict.
            var duplicate = Assert.Throws<ApiException>(() => service.AddPolicy(new ProhibitingPolicy { Name = name, CustomerId = customerId }));
            Assert.Equal(ApiStatusCode.Conflict, duplicate.Code);

            // Document protection is for files only.
            var wrongEntity = Assert.Throws<ApiException>(() => service.AddPolicy(new ProhibitingPolicy
            {
                Name = name + "-2",
                CustomerId = customerId,
                Prohibitions = new List<ProhibitingPolicyRule> { Rule(EntityTypes.Directory, ProhibitionActionTypes.Disk.UseDocumentProtection) }
            }));
            // The message names the unsupported entity and action pair.
            Assert.Equal(ApiStatusCode.BadRequest, wrongEntity.Code);
            Assert.Contains("is not supported for action", wrongEntity.Message);

            // A code the disk module does not know is refused.
            var unknownAction = Assert.Throws<ApiException>(() => service.AddPolicy(new ProhibitingPolicy
            {
                Name = name + "-3",
                CustomerId = customerId,
                Prohibitions = new List<ProhibitingPolicyRule> { Rule(EntityTypes.File, 100099) }
            }));
            // Action code 100099 is unknown to the disk module, and the exception carries the
            // UnknownAction error code.
            Assert.Equal(ErrorCodes.UnknownAction, unknownAction.ErrorCodes);
        }
        finally
        {
            // The rule rows are removed before the policy row itself.
            service.DeleteAllPolicyProhibitions(created.Id);
            service.DeletePolicy(created.Id);
        }
    }

    [Fact]
    public void UpdateWithAMissingCategoryMemberLeavesThePolicyAsItWas()
    {
        using var service = CreateService();
        var name = "policy-" + Guid.NewGuid().ToString("N");
        var created = service.AddPolicy(new ProhibitingPolicy { Name = name, CustomerId = Random.Shared.NextInt64(1_000_000, 9_000_000) });
        try
        {
            // A category member whose entity id long.MaxValue matches no category.
            var member = new ProhibitingPolicyMember { PolicyId = created.Id, EntityId = long.MaxValue, EntityType = EntityTypes.Category };
            Assert.Throws<ApiException>(() => service.UpdatePolicy(new ProhibitingPolicy { Id = created.Id, Name = name + "-new" }, [member]));
            // A fresh repository reads the stored row, which still has the old name, so the rename
            // was not kept when the update failed.
            Assert.Equal(name, new ProhibitingPoliciesRepository(Database.Provider).GetPolicyById(created.Id).Name);
        }
        finally
        {
            service.DeletePolicy(created.Id);
        }
    }
}

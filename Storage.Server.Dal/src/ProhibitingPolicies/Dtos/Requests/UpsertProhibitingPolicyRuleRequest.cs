/*
 * Carries one prohibiting rule for a policy: module, optional entity type, an integer action code
 * and the rule's parameter list.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

public sealed class UpsertProhibitingPolicyRuleRequest
{
    public long PolicyId { get; set; }
    public Modules Module { get; set; }
    public EntityTypes? EntityType { get; set; }
    public int ActionType { get; set; }
    public List<ModuleActionEntityParam> RuleParams { get; set; }
}

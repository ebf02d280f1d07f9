/*
 * Pairs one module with the list of actions that belong to it within a policy.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

public sealed class ProhibitingPolicyModule
{
    public Modules Module { get; set; }

    public List<ModuleAction> Actions { get; set; }
}

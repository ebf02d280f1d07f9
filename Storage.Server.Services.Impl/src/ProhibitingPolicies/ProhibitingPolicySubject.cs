/*
 * Holds who is checked: user id, role ids and anonymity.
 */
namespace Storage.Server.Services.Impl.ProhibitingPolicies;

public sealed record ProhibitingPolicySubject(long UserId, IReadOnlySet<long> RoleIds, bool IsAnonymous);

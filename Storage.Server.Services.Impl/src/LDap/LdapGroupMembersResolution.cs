using System.Collections.Generic;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Result of a group-members read: number of groups read, collected members and read failures.
/// </summary>
public sealed class LdapGroupMembersResolution
{
    /// <summary>
    /// The lists are only appended to through the internal methods, and callers see read-only
    /// views.
    /// </summary>
    private readonly List<string> _members = new();
    private readonly List<string> _failures = new();

    /// <summary>
    /// Members collected from the groups read.
    /// </summary>
    public IReadOnlyList<string> Members => _members;

    /// <summary>
    /// Group read failures. Empty when every group was read cleanly.
    /// </summary>
    public IReadOnlyList<string> Failures => _failures;

    /// <summary>
    /// Number of groups that were read.
    /// </summary>
    public int GroupsRead { get; internal set; }

    /// <summary>
    /// True when no group read failed.
    /// </summary>
    public bool IsComplete => _failures.Count == 0;

    internal void AddMember(string member)
    {
        _members.Add(member);
    }

    internal void AddFailure(string failure)
    {
        _failures.Add(failure);
    }
}

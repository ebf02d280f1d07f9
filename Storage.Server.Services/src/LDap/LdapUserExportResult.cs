using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Services.LDap;

/// <summary>
/// Outcome of importing one user from LDAP: the account, what happened and which attributes
/// changed.
/// </summary>
public sealed class LdapUserExportResult
{
    /// <summary>
    /// The account; null when the user was skipped.
    /// </summary>
    public User User { get; set; }

    public LdapUserExportOutcome Outcome { get; set; }

    /// <summary>
    /// Name of the directory object, for logs and reports.
    /// </summary>
    public string ObjectName { get; set; }

    /// <summary>
    /// Attributes whose values changed.
    /// </summary>
    public List<LdapSyncAttributeChange> Changes { get; set; } = new List<LdapSyncAttributeChange>();
}

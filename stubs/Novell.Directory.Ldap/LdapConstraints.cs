// Stand-in for the outside library Novell.Directory.Ldap (not served by any package registry): options of an
// LDAP operation (controls, referral handling, limits) and of a search.

namespace Novell.Directory.Ldap;

/// <summary>Options that apply to every LDAP operation.</summary>
public class LdapConstraints
{
    private LdapControl[] _controls = Array.Empty<LdapControl>();

    /// <summary>Client-side time limit in milliseconds; 0 means none.</summary>
    public int TimeLimit { get; set; }

    /// <summary>Whether referrals returned by the server are followed.</summary>
    public bool ReferralFollowing { get; set; }

    /// <summary>Maximum number of referrals followed in a row.</summary>
    public int HopLimit { get; set; } = 10;

    /// <summary>Replaces the controls sent with the operation.</summary>
    public void SetControls(params LdapControl[] controls)
    {
        _controls = controls?.Where(control => control != null).ToArray() ?? Array.Empty<LdapControl>();
    }

    /// <summary>The controls sent with the operation.</summary>
    public LdapControl[] GetControls() => _controls;

    /// <summary>A copy with the same options and controls.</summary>
    public virtual object Clone()
    {
        var clone = (LdapConstraints)MemberwiseClone();
        clone._controls = (LdapControl[])_controls.Clone();
        return clone;
    }
}

/// <summary>Options of a search.</summary>
public class LdapSearchConstraints : LdapConstraints
{
    /// <summary>Aliases are never dereferenced.</summary>
    public const int DerefNever = 0;
    /// <summary>Aliases are dereferenced while searching below the base.</summary>
    public const int DerefSearching = 1;
    /// <summary>Aliases are dereferenced when finding the base.</summary>
    public const int DerefFinding = 2;
    /// <summary>Aliases are always dereferenced.</summary>
    public const int DerefAlways = 3;

    /// <summary>Maximum number of entries the server returns; 0 means no limit.</summary>
    public int MaxResults { get; set; } = 1000;

    /// <summary>Time limit in seconds the server applies to the search; 0 means none.</summary>
    public int ServerTimeLimit { get; set; }

    /// <summary>Number of entries handed on at a time (kept for callers; all entries of a response are read).</summary>
    public int BatchSize { get; set; } = 1;

    /// <summary>How aliases are dereferenced.</summary>
    public int Dereference { get; set; } = DerefNever;

    public override object Clone() => base.Clone();
}

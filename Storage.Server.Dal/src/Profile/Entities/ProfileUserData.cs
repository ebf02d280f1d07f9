/*
 * Defines the data shapes for user profile queries: a flat user record with department, roles and
 * quota usage, a large set of search and paging conditions, per-attribute user counts, a
 * user-to-role row, and a named count for filter options.
 */
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Profile.Entities;

public sealed class ProfileUserData
{
    public long Id { get; set; }
    public int CustomerId { get; set; }
    public long? ContactId { get; set; }
    public string Login { get; set; }
    public string Name { get; set; }
    public string FirstName { get; set; }
    public string Surname { get; set; }
    public string MiddleName { get; set; }
    public string Email { get; set; }
    public UserType Type { get; set; }
    public string Json { get; set; }
    public UserStatus Status { get; set; }
    public string FullName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string PhoneNumber { get; set; }
    public long DepartmentId { get; set; }
    public string DepartmentName { get; set; }
    /// <summary>
    /// RolesContainer rows carry a UserId, which lets roles read for many users be matched back to
    /// each record.
    /// </summary>
    public List<Role> Roles { get; set; }
    public long? AddressId { get; set; }
    public DateTime DateOfCreate { get; set; }
    public DateTime? LoginDate { get; set; }
    public string QuotaName { get; set; }
    public long? QuotaSize { get; set; }
    public long? UsedMemory { get; set; }
    public bool IsConfirmed { get; set; }
    public long? PhotoId { get; set; }
}

public sealed class ProfileUserConditions
{
    public int? CustomerId { get; set; }
    public string Query { get; set; }
    /// <summary>
    /// Offset starts at 0 by default, while Count has no default and stays 0 unless set.
    /// </summary>
    public int Offset { get; set; } = 0;
    public int Count { get; set; }

    /// <summary>
    /// Obsolete members still compile, each use with a warning rather than an error since no error
    /// flag is given.
    /// </summary>
    [Obsolete("Old")]
    public List<UserStatus> Statuses { get; set; }

    public List<long> UserStatuses { get; set; }
    public List<long> Roles { get; set; }

    [Obsolete("Old")]
    public List<long> Departments { get; set; }

    [Obsolete("Old")]
    public long? EmailActivated { get; set; }

    public List<long> EmailActivation { get; set; }
    public ProfileSortField SortField { get; set; }
    public int? SortOrder { get; set; }

    /// <summary>
    /// RoleCustomerIds is a sequence, not a list; if it wraps a deferred query, each enumeration
    /// runs it again.
    /// </summary>
    public List<int>? CustomerIds { get; set; }
    public IEnumerable<int>? RoleCustomerIds { get; set; }
    public List<long> PositionIds { get; set; }
    public List<long> SupervisorIds { get; set; }
    public List<long> RoleTypes { get; set; }
    public List<long> UserTypes { get; set; }
    public List<long> Genders { get; set; }
    public List<long> AddressIds { get; set; }
    /// <summary>
    /// Each From/To bound is nullable on its own, so one end of a range can be given without the
    /// other.
    /// </summary>
    public DateTime? BirtdateFrom { get; set; }
    public DateTime? BirtdateTo { get; set; }
    public DateTime? DateOfCreateFrom { get; set; }
    public DateTime? DateOfCreateTo { get; set; }
    public DateTime? LastVisitDateFrom { get; set; }
    public DateTime? LastVisitDateTo { get; set; }
    public List<long> QuotaIds { get; set; }
    public long? UsingQuotaSizeFrom { get; set; }
    public long? UsingQuotaSizeTo { get; set; }
    public IEnumerable<long>? SkipIds { get; set; }
}

/// <summary>
/// Counts of users per status, type, gender and email confirmation value.
/// </summary>
public sealed class UserAttributeCounters
{
    public int StatusActive { get; set; }
    public int StatusBan { get; set; }
    public int TypeContact { get; set; }
    public int TypeLdap { get; set; }
    public int GenderNone { get; set; }
    public int GenderMale { get; set; }
    public int GenderFemale { get; set; }
    public int EmailNotConfirmed { get; set; }
    public int EmailConfirmed { get; set; }
}

public sealed class RolesContainer
{
    public long UserId { get; set; }
    public string Name { get; set; }
    public long Id { get; set; }
    public int RoleType { get; set; }
}

/// <summary>
/// Named option with its id and a long count, wider than the int fields of UserAttributeCounters.
/// </summary>
public sealed class ProfileCountedFilter
{
    public string Name { get; set; }
    public long Id { get; set; }
    public long Count { get; set; }
}

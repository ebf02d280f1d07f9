/*
 * Holds one user's account and contact record as flat properties, with an enum of sort keys for
 * user lists. The class has no logic. Every property can be set by any caller except Gender and
 * Address, whose setters are internal to this assembly.
 */
using System;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Dal.Auth;

public sealed class UserData
{

    public long Id { get; set; }

    public int CustomerId { get; set; }

    public long? ContactId { get; set; }

    public string Login { get; set; }

    public string ContactLogin { get; set; }

    public string PasswordHash { get; set; }

    public string Name { get; set; }

    public string FirstName { get; set; }

    public string Surname { get; set; }

    public string MiddleName { get; set; }

    public string Email { get; set; }

    public int Type { get; set; }

    public string Jid { get; set; }

    public string Json { get; set; }

    public UserStatus Status { get; set; }

    public int ContactType { get; set; }

    /// <summary>
    /// Only code in this assembly can assign Gender; other callers can only read it.
    /// </summary>
    public Gender Gender { get; internal set; }

    public string FullName { get; set; }

    public DateTime? BirthDate { get; set; }

    public string Address { get; internal set; }

    public long? ImageId { get; set; }

    public string Notes { get; set; }

    public DateTime? ArchivedDate { get; set; }

    public int ContactState { get; set; }

    public string ExternalId { get; set; }

    public bool IsConfirmed { get; set; }

    public long? PhotoId { get; set; }

    public string PhoneNumber { get; set; }

    public DateTime Timestamp { get; set; }

    public DateTime Modified { get; set; }

    public string Culture { get; set; }
}

/// <summary>
/// Sort keys for user lists, used by UserListConditions.SortOrderField. Department, Company and
/// City have no matching UserData property.
/// </summary>
public enum UserSortField
{
    Login,
    Name,
    Email,
    Surname,
    Department,
    Company,
    City,
    FullName
}

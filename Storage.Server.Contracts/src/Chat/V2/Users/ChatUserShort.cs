using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Chat.V2.Users;

/// <summary>
/// Short form of a user sent to clients after sign-in and in user lists: identity, name parts,
/// contact details, roles, permissions and the disk quota.
/// </summary>
public sealed class ChatUserShort
{
    public long Id { get; set; }
    public string Jid { get; set; }
    public string Login { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string Surname { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public DateTime? BirthDate { get; set; }
    public string PhoneNumber { get; set; }
    public string About { get; set; }
    public long? ContactId { get; set; }

    /// <summary>
    /// <see cref="UserType"/> as its number.
    /// </summary>
    public int Type { get; set; }
    public UserStatus Status { get; set; }
    public List<Role> Roles { get; set; }
    public List<string> Permissions { get; set; }
    public bool HasAvatar { get; set; }
    public string Avatar { get; set; }

    /// <summary>
    /// Confirmations the user still has open.
    /// </summary>
    public IEnumerable<NotApproved> NotApproved { get; set; }

    /// <summary>
    /// The user's own customer, when it was given.
    /// </summary>
    public Customer Customer { get; set; }

    public GroupEntity Group { get; set; }
    public GroupEntity Department { get; set; }
    public string Position { get; set; }
    public string Company { get; set; }
    public List<UserInterest> Interests { get; set; }
    public UserCity City { get; set; }
    public string Profile { get; set; }
    public StorageQuotaModel DataStorageQuota { get; set; }

    /// <summary>
    /// A copy of this user with another customer; this instance is left unchanged.
    /// </summary>
    public ChatUserShort WithCustomer(Customer customer)
    {
        var copy = (ChatUserShort)MemberwiseClone();
        copy.Customer = customer;
        return copy;
    }
}

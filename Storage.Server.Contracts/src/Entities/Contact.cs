/*
 * Carries a contact record with name parts, several phone and email fields, and links by id to a
 * user, an image, a photo and an address. Equality and hashing go by Id alone, so two instances
 * with the same Id match in sets and as dictionary keys even when their other fields differ.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

public sealed class Contact
{
    public long Id { get; set; }
    public ContactState State { get; set; }
    public long? UserId { get; set; }
    public UserType Type { get; set; }
    public UserType OriginalType { get; set; }
    public string FullName { get; set; }
    public string Surname { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string Address { get; set; }
    public string PhoneNumber { get; set; }
    public string Email { get; set; }
    public bool IsConfirmed { get; set; }
    public DateTime? BirthDate { get; set; }
    public long? ImageId { get; set; }
    public string Notes { get; set; }
    public string Login { get; set; }
    public string Comment { get; set; }
    public DateTime? ArchivedDate { get; set; }
    public List<string> Emails { get; set; }
    public List<ContactPhoneEntity> PhoneNumbers { get; set; }
    public string Jid { get; set; }
    public string Json { get; set; }
    public string Department { get; set; }
    public string Company { get; set; }
    public string City { get; set; }
    public string ExternalId { get; set; }
    /// <summary> Фотография контакта, сконвертированная в base64 </summary>
    public string ImageBase64 { get; set; }
    public long? ImportedByUserId { get; set; }
    public long? AddressId { get; set; }
    public long? PhotoId { get; set; }

    /// <summary>
    /// True exactly when PhotoId is set. ImageId and ImageBase64 play no part in it.
    /// </summary>
    public bool HasAvatar => PhotoId.HasValue;

    /// <summary> При изменении объекта сбрасывать на GETDATE </summary>
    public DateTime? Timestamp { get; set; }

    public DateTime? CreatedAt { get; set; }
    public string Position { get; set; }
    public int CustomerId { get; set; }

    /// <summary>
    /// Equal when obj is the same reference, or is another Contact with the same Id. A null or
    /// non-Contact argument gives false.
    /// </summary>
    public override bool Equals(object obj)
    {
        return ReferenceEquals(this, obj) || obj is Contact contModel && Id == contModel.Id;
    }

    /// <summary>
    /// Hashes Id only, matching Equals. If Id changes after the object is put in a hash set or used
    /// as a key, it stays filed under the old hash.
    /// </summary>
    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}

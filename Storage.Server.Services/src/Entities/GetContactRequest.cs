/*
 * Mutable bag of filters, paging and sorting options for a contact lookup, plus the acting User
 * and an optional contact state. Nothing here validates the values: reference-type fields stay
 * null until set, and Offset and Size default to 0. It has the same fields as GetUserRequest plus
 * State.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;

namespace Storage.Server.Services.Entities;

public sealed class GetContactRequest
{
    public string Query { get; set; }

    public string[] Names { get; set; }

    public List<long> Ids { get; set; }

    public List<long> RoleIds { get; set; }

    public long[] AddressBookIds { get; set; }

    public List<int> CustomerIds { get; set; }

    public List<int> AllCustomerIds { get; set; }

    public List<long> GroupIds { get; set; }

    public bool? OnlyCurrentCustomer { get; set; }

    public int Offset { get; set; }

    public int Size { get; set; }

    public UserSortField? SortOrderField { get; set; }

    public SortMode SortOrder { get; set; }

    public User User { get; set; }

    public bool IsConCut { get; set; }

    public string Email { get; set; }

    public string Phone { get; set; }

    public ContactState? State { get; set; }
}

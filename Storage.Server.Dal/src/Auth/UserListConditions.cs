/*
 * Groups the inputs for listing users: id, customer, status and gender lists, a text Query, an
 * Offset and Count page, and a sort field with a direction. CurrentUserId and Type default to
 * null.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Dal.Auth;

public class UserListConditions
{
    public List<long> Ids { get; set; }

    public List<int> CustomerIds { get; set; }

    public string Query { get; set; }

    public int Offset { get; set; }

    public int Count { get; set; }

    public bool WithRoles { get; set; }

    public List<UserStatus> Statuses { get; set; }

    public List<Gender> Genders { get; set; }

    /// <summary>
    /// Nullable, so a caller can leave the sort field unset.
    /// </summary>
    public UserSortField? SortOrderField { get; set; }

    public SortMode SortOrder { get; set; }

    public bool CanLikeSearch { get; set; }

    public long? CurrentUserId { get; set; } = null;

    public UserType? Type { get; set; } = null;

}

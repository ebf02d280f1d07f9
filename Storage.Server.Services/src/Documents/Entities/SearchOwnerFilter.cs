/*
 * Owner filters for a search: everyone, only or except the current user, or one chosen user.
 */
namespace Storage.Server.Services.Documents.Entities;

public enum SearchOwnerFilter
{
    All = 0,
    OnlyMe = 1,
    ExceptMe = 2,
    SpecificUser = 3
}

/*
 * Names the columns a user metrics list can be sorted by.
 */
namespace Storage.Server.Dal.Core.Entites;

public enum UserMetricsSort
{
    User,

    Space,

    FilesCount,

    DocumentsCount
}

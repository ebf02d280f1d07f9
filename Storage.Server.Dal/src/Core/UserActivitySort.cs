/*
 * Sort keys for activity rows; None is the zero default.
 */
namespace Storage.Server.Dal.Core;

public enum UserActivitySort
{
    None,

    Date,

    Visitors,

    Auth,

    Documents,

    Files,
}

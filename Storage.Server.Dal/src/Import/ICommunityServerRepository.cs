using System.Collections.Generic;
using Storage.Server.Dal.Import.Entities;

namespace Storage.Server.Dal.Import;

/// <summary>
/// Reads the data of the earlier server (users, roles, folders, files, rights, mail, calendars)
/// that the export moves into this one.
/// </summary>
public interface ICommunityServerRepository
{
    List<ExportUserInfo> GetUserInfoAll();

    /// <summary>
    /// The user with the given id on the earlier server, as a list of at most one.
    /// </summary>
    List<ExportUserInfo> GetUserInfoByUser(string userId);

    List<ExportedRole> GetAllRoles();

    List<ExportedUserRole> GetUserRoles(string userId);

    List<ExportFolderInfo> GetAllFolders();

    List<ExportFolderInfo> GetFolderByIds(ICollection<long> ids);

    List<ExportFolderInfo> GetChildrenFolders(long parentId);

    List<ExportFileInfo> GetFileInfoAll();

    /// <summary>
    /// Ids of the user's favourite entries of the given type (1 folders, 2 files).
    /// </summary>
    List<long> GetFavorites(string userId, int entryType);

    /// <summary>
    /// Rights given to a user or a group (subject) on entries of the given type.
    /// </summary>
    List<ExportedFileRight> GetFileRights(string subject, int entryType);

    /// <summary>
    /// Rights given on one entry of the given type (1 folder, 2 file).
    /// </summary>
    List<ExportedFileRight> GetFileRights(long entryId, int entryType);

    List<ExportEmail> GetEmail(string userId);

    /// <summary>
    /// A page of the user's mail messages with ids above lastId.
    /// </summary>
    List<ExportEmailMessageInfo> GetEmailMessageInfo(string userId, int lastId = 0);

    /// <summary>
    /// The mail message that the earlier server holds for the address under the given uid and MD5
    /// of its content (read state and removal), or null when it holds none.
    /// </summary>
    ExportEmailMessageInfo GetEmailMessageInfo(string email, string uid, string md5);

    List<ExportCalendar> GetCalendars(string userId);

    /// <summary>
    /// Ids of the calendars shared with the user.
    /// </summary>
    List<int> GetSharedCalendars(string userId);

    List<ExportEvent> GetEvents(int calendarId);
}

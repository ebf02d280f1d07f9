/*
 * Declares the user export contract: building a folder tree and exporting users with their
 * folders, favorites, roles, file and folder rights and mails. ExportUser returns a User, and
 * ExportUserRoles and ExportUserMails take a User, so the result of one export can feed the
 * others. Several methods default customerId to 1.
 */
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.ExportUsers
{
    public interface IExportUsersService
    {
        /// <summary>
        /// Создает дерево папок
        /// </summary>
        Dictionary<long, FolderExportData> GetFolderTree(List<ExportFolderInfo> all);

        /// <summary>
        /// Экспорт пользователя только с папками
        /// </summary>
        User ExportOnlyFoldersUser(UserExportData userExportData, List<FolderExportData> folders, int customerId = 1);

        /// <summary>
        /// Экспорт пользователя
        /// </summary>
        User ExportUser(CsExportUserRequest request);

        void ExportFavorites(UserExportData userExportData);

        /// <summary>
        /// Экспорт ролей
        /// </summary>
        void ExportRoles(int customerId = 1);

        /// <summary>
        /// Экспорт ролей пользователя
        /// </summary>
        void ExportUserRoles(User user);

        /// <summary>
        /// Takes both the file export data and the DocumentInfo of the file.
        /// </summary>
        void ExportFileRights(UserExportData user,FileExportData fileExportData, DocumentInfo doc);
        void ExportFolderRights(UserExportData user,  FolderExportData folderExportData);
        /// <summary>
        /// Unlike ExportOnlyFoldersUser and ExportRoles, this overload requires customerId instead
        /// of defaulting it to 1.
        /// </summary>
        User ExportUser(UserExportData userExportData, int customerId);
        void ExportUserMails(User user, ExportEmail mail);
    }
}

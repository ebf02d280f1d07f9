/*
 * Converts storage entities (favorites, files, document info, user settings and tabs, directories)
 * into the service data models returned to callers, with one extension method per source type.
 * Each method copies fields one to one. Nullable dates are filled with the current UTC time and
 * relabelled as UTC. A file can be mapped either as a plain file model or as a document. The
 * settings mapper calls the tab mapper for each tab, and the directory mapper also takes the
 * requesting user to decide owner access.
 */
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Users;
using Storage.Server.Services.UserFavorites.Entities;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Settings;
using Storage.Server.Services.Settings.Entities;
using Newtonsoft.Json;
using System;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Impl.Mappings
{
    /// <summary>
    /// Методы расширения для преобразования объектов работы с файлами
    /// </summary>
    public static class DocumentsExtensions
    {
        /// <summary>
        /// Выполняет преобразование объекта избранного
        /// </summary>
        /// <param name="fileInfo">Объект который нужно преобразовать</param>
        /// <returns>Модель представления избранного</returns>
        public static UserFavoriteDataModel Map(this UserFavorite fileInfo)
        {
            ArgumentNullException.ThrowIfNull(fileInfo);

            // A missing timestamp becomes the current UTC time. The tick count is then rewrapped
            // with DateTimeKind.Utc, which changes only the kind label and not the clock value, so
            // a local 10:00 value comes back as 10:00 UTC.
            var date = fileInfo.Timestamp ?? DateTime.UtcNow;

            var result = new UserFavoriteDataModel
            {
                Id = fileInfo.Id,
                EntityId = fileInfo.EntityId,
                Type = fileInfo.Type,
                Timestamp = new DateTime(date.Ticks, DateTimeKind.Utc)
            };

            return result;
        }

        /// <summary>
        /// Выполняет преобразование объекта файла
        /// </summary>
        /// <param name="fileInfo">Объект который нужно преобразовать</param>
        /// <returns>Модель представления файла</returns>
        public static FileDataModel Map(this FileEntity fileInfo)
        {
            // Unlike the other mappers here, a null file yields null instead of throwing an
            // exception.
            if (fileInfo == null)
            {
                return null;
            }
            // The access modifier is converted with a plain cast, so both sides must agree on
            // numeric values. Timestamp is copied as is, without the UTC relabelling done in the
            // other mappers of this class.
            var result = new FileDataModel
            {
                Id = fileInfo.Id,
                Status = fileInfo.Status,
                Size = fileInfo.Size,
                OwnerId = fileInfo.OwnerId,
                MimeType = fileInfo.MimeType,
                Name = fileInfo.Name,
                Description = fileInfo.Description,
                Timestamp = fileInfo.Timestamp,
                AccessModifier = (Dal.Files.Entities.FileAccessModifier)fileInfo.AccessModifier,
                IsEncrypted = fileInfo.IsEncrypted
            };

            return result;
        }

        /// <summary>
        /// Выполняет преобразование объекта файла
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Модель представления документа</returns>
        public static DocumentDataModel MapToDocument(this FileEntity data)
        {
            ArgumentNullException.ThrowIfNull(data);

            var date = data.Timestamp ?? DateTime.UtcNow;
            // Same timestamp rule as for favorites: null becomes now, and the kind is set to UTC
            // without conversion. The one value serves as both Date and Timestamp.
            var reDate = new DateTime(date.Ticks, DateTimeKind.Utc);

            // A bare file has no separate document record, so the file id serves as both the
            // document id and FileId. Its size and MIME type fill both the current and original
            // fields, and the owner is also reported as the author. Directory, preview and offline
            // ids stay unset.
            var result = new DocumentDataModel
            {
                Id = data.Id,
                Name = data.Name,
                Description = data.Name,
                Date = reDate,
                FileId = data.Id,
                // The file's storage status carries no processing stage: only a deletion is kept.
                Status = data.Status == Dal.Files.Entities.FileStatus.Deleted ? DocumentStatus.Deleted : DocumentStatus.Default,
                Timestamp = reDate,
                Size = data.Size,
                TotalSize = data.Size,
                MimeType = data.MimeType,
                OriginalMimeType = data.MimeType,
                OwnerId = data.OwnerId,
                AuthorId = data.OwnerId,
                IsEncrypted = data.IsEncrypted
            };

            return result;
        }

        /// <summary>
        /// Преобразование информации о документе
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Информацыя о документе</returns>
        public static DocumentDataModel Map(this DocumentInfo data)
        {
            ArgumentNullException.ThrowIfNull(data);

            // Date and Timestamp each fall back to the current UTC time on their own, and both are
            // then relabelled as UTC as in the other mappers.
            var date = data.Date ?? DateTime.UtcNow;
            var timestamp = data.Timestamp ?? DateTime.UtcNow;

            // The favorite and read flags come from whether the nullable Favorite and Read values
            // are present, not from their contents. Status is converted to DocumentStatus by a
            // cast on its value, and AuthorId repeats OwnerId.
            var result = new DocumentDataModel
            {
                Id = data.Id,
                Name = data.Name,
                Description = data.Name,
                Date = new DateTime(date.Ticks, DateTimeKind.Utc),
                DirectoryId = data.DirectoryId,
                FileId = data.FileId,
                OriginalFileId = data.OriginalFileId,
                PreviewFileId = data.PreviewFileId,
                Status = (DocumentStatus)data.Status,
                Timestamp = new DateTime(timestamp.Ticks, DateTimeKind.Utc),
                IsFavorite = data.Favorite.HasValue,
                IsRead = data.Read.HasValue,
                Size = data.Size,
                TotalSize = data.TotalSize,
                MimeType = data.MimeType,
                OriginalMimeType = data.OriginalMimeType,
                OwnerId = data.OwnerId,
                OfflineFileId = data.OfflineFileId,
                Type = data.Type,
                AuthorId = data.OwnerId
            };

            return result;
        }

        /// <summary>
        /// Преобразование данных
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Объект данных</returns>
        public static UserSettingDataModel Map(this UserSettingContainer data)
        {
            ArgumentNullException.ThrowIfNull(data);

            // Each tab goes through the UserTab mapper below, so a tab with malformed settings
            // JSON makes the whole container mapping fail. A null Tabs collection makes Select
            // throw ArgumentNullException.
            var result = new UserSettingDataModel
            {
                Id = data.Id,
                CustomerId = data.CustomerId,
                UserId = data.UserId,
                Tabs = data.Tabs.Select(x => x.Map()).ToList()
            };

            return result;
        }

        /// <summary>
        /// Преобразование данных
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <returns>Объект данных</returns>
        public static UsersTabDataModel Map(this UserTab data)
        {
            ArgumentNullException.ThrowIfNull(data);

            // Settings are parsed without a target type, so the model holds a generic Json.NET
            // token tree. Malformed JSON throws here.
            var dynamicObject = JsonConvert.DeserializeObject(data.Settings);
            var result = new UsersTabDataModel
            {
                Id = data.Id,
                Name = data.Name,
                Type = data.Type,
                Settings = dynamicObject
            };

            return result;
        }

        /// <summary>
        ///  Выполняет преобразование объекта каталога 
        /// </summary>
        /// <param name="data">Объект который нужно преобразовать</param>
        /// <param name="user">Пользователь</param>
        /// <returns>Модель представления</returns>
        public static DocumentDirectoryDataModel Map(this DocumentDirectory data, User? user)
        {
            ArgumentNullException.ThrowIfNull(data);

            // IsShared is true when the directory has either a share or rights entries.
            var result = new DocumentDirectoryDataModel
            {
                CustomerId = data.CustomerId,
                Id = data.Id,
                Name = data.Name,
                Description = data.Description,
                Order = data.Order,
                ParentId = data.ParentId,
                IconId = data.IconId,
                Type = data.Type,
                OwnerId = data.OwnerId,
                Color = data.Color,
                AuthorId = data.AuthorId,
                SendNotification = data.SendNotification,
                Timestamp = data.Timestamp,
                Size = data.Size,
                Date = data.Date,
                IsShared = data.HasShare || data.HasRights,
                IsExcludedByUser = data.IsExcludedByUser,
                IsHiddenByUser = data.IsHiddenByUser,
                IsFavorite = data.IsFavorite
            };

            // Owner access is granted when the user owns the directory or is an administrator of
            // the directory's customer. With a null user, or when neither condition holds,
            // AccessType keeps the model's default value.
            if (user != null && (user.Id == data.OwnerId || user.IsAdmin(data.CustomerId)))
            {
                result.AccessType = AccessType.Owner;
            }

            return result;
        }
    }
}

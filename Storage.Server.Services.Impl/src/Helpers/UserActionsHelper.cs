/*
 * Turns stored user-action records and enum values into Russian display text and builds links to
 * site pages from configured base addresses. GetUserActionDesc takes the action type and casts the
 * payload to the class that type carries. It then hands the result to GetDescription, which finds
 * a template in _actionDescriptons by a type-and-language key and lets a per-type lambda fill the
 * template's placeholders. UserActionTypeName and ListOfActions both read the shared
 * _listOfActions table. The URL helpers read the SiteUrl or AdminUrl setting from the message
 * settings service on each call and append a path and an id.
 */
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Impl.UserActions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Helpers
{
	/// <summary>
	/// Stateless apart from the two static lookup tables, which are filled once by their
	/// initializers and are not modified anywhere in this class.
	/// </summary>
	public static class UserActionsHelper
	{
		/// <summary>
		/// Looks up the short label by the enum value cast to long, so it stays in step with the
		/// keys of _listOfActions; a type with no entry yields an empty string rather than null.
		/// </summary>
		public static string UserActionTypeName(this UserActionType type)
		{
			if (_listOfActions.TryGetValue((long)type, out var name))
				return name;

			return string.Empty;
		}

		/// <summary>
		/// Returns the same dictionary instance that UserActionTypeName reads, not a copy, so a
		/// caller that adds or removes entries changes the labels returned for every later call.
		/// </summary>
		public static Dictionary<long, string> ListOfActions()
		{
			return _listOfActions;
		}

		/// <summary>
		/// Gives the Russian label for an entity kind, used as the first argument of the AddLink
		/// and AddIndivitualLink templates.
		/// </summary>
		public static string EntityTypeName(this EntityTypes type)
		{
			switch (type)
			{
                case EntityTypes.CalendarItem:
                    return "Календарь";
                case EntityTypes.Directory:
                    return "Папка";
                case EntityTypes.Document:
					return "Документ";
				case EntityTypes.Event:
					return "Событие";
				case EntityTypes.File:
					return "Файл";
                case EntityTypes.MailRole:
                    return "Роль";
                case EntityTypes.Project:
                    return "Проект";
                case EntityTypes.Attachment:
                    return "Вложение почты";
            }

			// Any entity type not listed above gets an empty label, so a template placeholder
			// filled from it renders as nothing.
			return string.Empty;
				
		}

		/// <summary>
		/// Gives the Russian display name of a module.
		/// </summary>
		public static string ModuleName(this Modules module)
		{
			switch (module)
			{
				// None is listed explicitly but gives the same empty result as an unlisted module.
				case Modules.None:
					return string.Empty;
				case Modules.Mail:
					return "Почта";
				case Modules.Calendar:
					return "Календарь";
				case Modules.DocStorage:
					return "Диск";
				case Modules.Administration:
					return "Админ";
				case Modules.Graphics:
					return "Графика";
				case Modules.Payments:
					return "Платежи";
				case Modules.Contacts:
					return "Контакты";
				case Modules.Commands:
					return "Команды";
				case Modules.Projects:
					return "Проекты";
			}

			return string.Empty;
		}

		/// <summary>
		/// A SiteUrl setting of S and id 42 give "S/doc.html?id=42"; a null id becomes 0, giving
		/// "S/doc.html?id=0".
		/// </summary>
		public static string GetDocumentUrl(this IMessageSettingsService messageSettingsService, long? id)
			=> messageSettingsService.Get(MessageKeys.SiteUrl) + "/doc.html?id=" + id.GetValueOrDefault();

		/// <summary>
		/// Same pattern as the document URL but with a path segment: SiteUrl S and id 7 give
		/// "S/docs/7", and a null id gives "S/docs/0".
		/// </summary>
		public static string GetFolderUrl(this IMessageSettingsService messageSettingsService, long? id)
			=> messageSettingsService.Get(MessageKeys.SiteUrl) + "/docs/" + id.GetValueOrDefault();

		/// <summary>
		/// Uses the AdminUrl setting rather than SiteUrl, so profile links point at the
		/// administration site; a null id gives ".../profile/0".
		/// </summary>
		public static string GetProfileUrl(this IMessageSettingsService messageSettingsService, long? id)
			=> messageSettingsService.Get(MessageKeys.AdminUrl) + "/profile/" + id.GetValueOrDefault();

		/// <summary>
		/// Picks one of two URL shapes by the link's lifetime; a null link gives an empty string
		/// instead of a URL.
		/// </summary>
		public static string GetLinkUrl(this IMessageSettingsService messageSettingsService, LinkItem? link)
		{
			if(link == null)
			{ 
				return string.Empty;
			}

			// A link that lives until deleted is addressed by its Uid alone, for example
			// "S/link/abc" for Uid "abc".
			if (link.LifeTime == LinkLifeTimeType.TillDeleted)
			{
				return messageSettingsService.Get(MessageKeys.SiteUrl) + "/link/" + link.Uid;
			}
			else
			{
				// Every other lifetime puts the Uid and the entity id into the query string,
				// joined by an underscore: Uid "abc" and EntityId 15 give "S/doc.html?abc_15".
				return messageSettingsService.Get(MessageKeys.SiteUrl) + "/doc.html?" + link.Uid + "_" + link.EntityId.ToString();
			}
		}

		/// <summary>
		/// Admin-site role page; a null id becomes 0 like the other id-based helpers.
		/// </summary>
		public static string GetRoleUrl(this IMessageSettingsService messageSettingsService, long? id)
			=> messageSettingsService.Get(MessageKeys.AdminUrl) + "/roles/" + id.GetValueOrDefault();

		/// <summary>
		/// Site page for a room; a null id becomes 0.
		/// </summary>
		public static string GetRoomsUrl(this IMessageSettingsService messageSettingsService, long? id)
			=> messageSettingsService.Get(MessageKeys.SiteUrl) + "/rooms/" + id.GetValueOrDefault();

        /// <summary>
        /// Each branch passes null as the language to GetDescription, so the lookup key always ends
        /// in a bare underscore and the languige argument does not affect the result. Branches that
        /// call GetDescription return null when no template is registered, and explicit branches
        /// and the default return an empty string.
        /// </summary>
        public static string GetUserActionDesc<T>(this T action, UserActionType type, string? languige = null) where T : UserActionJsonBase
        {
            switch (type)
            {
                // The "as" cast yields null when the payload is of another class; the lambda's
                // null-conditional access then passes null, which string.Format renders as an
                // empty placeholder.
                case UserActionType.DeleteCalendar: return GetDescription(
                    action as DeleteCalendarUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Name));

                // Types returning string.Empty here have no template and no payload formatting, so
                // they get an empty description.
                case UserActionType.ResourceAccess: return string.Empty;
                case UserActionType.LinkAccess: return string.Empty;
                case UserActionType.OpenDocument: return string.Empty;

                // Each placeholder has a fallback to the request. If Name is null, the request's
                // name is used. If DirectoryName is null, the request's DirectoryId is used as
                // text, with 0 when the id is unset. For Name null, DirectoryName null,
                // Request.Name "a.txt" and DirectoryId null, the arguments are "a.txt" and "0".
                case UserActionType.CreateDocument: return GetDescription(
                    action as AddDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Name ?? json?.Request?.Name, json?.DirectoryName ?? json?.Request?.DirectoryId.GetValueOrDefault().ToString()));

                case UserActionType.OpenShared: return string.Empty;

                // First argument is the entity kind label from EntityTypeName, second the name; a
                // payload without Link gives an empty first placeholder.
                case UserActionType.AddLink: return GetDescription(
                    action as AddLinkUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Link?.EntityType.EntityTypeName(), json?.Name));

                // Same formatting as AddLink; only the template text chosen by the type differs.
                case UserActionType.AddIndivitualLink: return GetDescription(
                    action as AddLinkUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Link?.EntityType.EntityTypeName(), json?.Name));

                // Formats the name of the favourited entity; the remove case below uses the same
                // payload class and lambda with its own template.
                case UserActionType.AddToFavourites: return GetDescription(
                    action as AddDeleteFavoriteUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Entity?.Name));

                case UserActionType.RemoveFromFavourites: return GetDescription(
                    action as AddDeleteFavoriteUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Entity?.Name));

                case UserActionType.OpenContact: return string.Empty;

                // Fills the template with the name of the directory whose contents were listed.
                case UserActionType.GetDocuments: return GetDescription(
                    action as GetDocumentsUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Directory?.Name));

                case UserActionType.GetContacts: return string.Empty;
                case UserActionType.GetContactModules: return string.Empty;
                case UserActionType.DownloadWithPreview: return string.Empty;
                case UserActionType.DownloadFromResource: return string.Empty;
                case UserActionType.LoginLock: return string.Empty;


                // Download, upload and link-based download all read the document name from the
                // payload; the upload template also takes the target directory name as {1}.
                case UserActionType.DownloadDocumentFromDocumentStorage: return GetDescription(
                    action as DownloadDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Document?.Name));

                case UserActionType.UploadDocumentToDocumentStorage: return GetDescription(
                    action as UploadDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Document?.Name, json?.DirectoryName));

                case UserActionType.DownloadDocumentFromDocumentStorageTest: return string.Empty;
                case UserActionType.DownloadDocumentFromDocumentStorageByLink: return string.Empty;
                case UserActionType.DownloadDocumentFromDocumentStorageByLink2: return GetDescription(
                    action as DownloadDocumentByLinkUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Document?.Name));

                case UserActionType.OpenDocumentLink: return GetDescription(
                    action as DocumentOpenUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Document?.Name));

                case UserActionType.OpenDocumentLink2: return GetDescription(
                    action as DocumentOpenUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Document?.Name));

                case UserActionType.EditDocument: return GetDescription(
                    action as DocumentEditUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.DocumentName));

                case UserActionType.TestIMI: return string.Empty;
                case UserActionType.GetLinkToDisplay: return string.Empty;

                // The template's {0} gets the shared entities and {1} gets the recipients. Both
                // lists are joined with a bare comma, no space.
                case UserActionType.EventShare: return GetDescription(
                    action as EntityShareUserActionJson,
                    type, null,
                    (json, template) =>
                    {
                        // User names come first; a missing user list starts from an empty list so
                        // the role names can still be appended.
                        var names = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
                        // Role names follow user names in the same list. For users [U] and roles
                        // [R] with entities [A, B], the arguments become "A,B" and "U,R".
                        names.AddRange(json?.Roles?.Select(x => x.Name) ?? new List<string>());
                        return string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", names));
                    });

                // Same recipient and entity formatting as EventShare, with the calendar template.
                case UserActionType.CalendarShare: return GetDescription(
                    action as EntityShareUserActionJson,
                    type, null,
                    (json, template) =>
                    {
                        var names = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
                        names.AddRange(json?.Roles?.Select(x => x.Name) ?? new List<string>());
                        return string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", names));
                    });

                // Same recipient and entity formatting as EventShare, with the project template.
                case UserActionType.ProjectShare: return GetDescription(
                    action as EntityShareUserActionJson,
                    type, null,
                    (json, template) =>
                    {
                        var names = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
                        names.AddRange(json?.Roles?.Select(x => x.Name) ?? new List<string>());
                        return string.Format(template,
                            string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>()),
                            string.Join(",", names));
                    });

                case UserActionType.DigitalSignaturePasswordStorage: return string.Empty;
                case UserActionType.DigitalSignaturePasswordCreate: return string.Empty;
                case UserActionType.DigitalSignaturePasswordUpdate: return string.Empty;
                case UserActionType.DigitalSignaturePasswordGet: return string.Empty;
                case UserActionType.DigitalSignaturePasswordDelete: return string.Empty;
                case UserActionType.SearchMailContact: return string.Empty;
                case UserActionType.MoveDocumentToRecycleBin: return string.Empty;
                case UserActionType.MoveDocumentsToRecycleBin: return string.Empty;

                // When the directory name is absent, the directory id is formatted instead, so the
                // message still identifies the folder by number.
                case UserActionType.DeleteDocument: return GetDescription(
                    action as DeleteDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Name, json?.DirectoryName ?? json?.DirectoryId.ToString()));

                case UserActionType.DeleteDirectory: return GetDescription(
                    action as DeleteDirectoryUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Directory?.Name));

                case UserActionType.MoveToRecycleBin: return string.Empty;
                case UserActionType.RecoverFromRecycleBin: return string.Empty;

                // The event name is read through two optional levels, Event and then Details, with
                // an empty string when either is missing.
                case UserActionType.DeleteEvent: return GetDescription(
                    action as DeleteEventActionJson, type, null,
                    (json, template) => string.Format(template, json?.Event?.Details?.Name ?? string.Empty));

                case UserActionType.ObsoleteDeleteEvent: return string.Empty;
                case UserActionType.CreateOrUpdateEvent: return string.Empty;
                case UserActionType.CreateOrUpdateRepeatableRule: return string.Empty;
                case UserActionType.RecoverEvent: return string.Empty;
                case UserActionType.ObsoleteUpdateActualDataEvent: return string.Empty;
                case UserActionType.RecalculateEventRepeatableRules: return string.Empty;

                // Three placeholders: document name, source directory, destination directory,
                // matching the order in the MoveDocument template.
                case UserActionType.MoveDocument: return GetDescription(
                    action as MoveDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.OriginDocumentName, json?.OldDirectory?.Name, json?.NewDirectory.Name));

                // The restored directory's name fills {0} and the directory it was restored into
                // fills {1}.
                case UserActionType.RecoverDirectory: return GetDescription(
                    action as RestoreDirectoryUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.Directory?.Name, json?.ToDirectory?.Name));

                case UserActionType.DeleteDocumentFromRecycleBin: return GetDescription(
                    action as DeleteDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json.Name));

                case UserActionType.DeleteDocumentFromMasterRecycleBin: return GetDescription(
                    action as DeleteDocumentUserActionJson, type, null,
                    (json, template) => string.Format(template, json.Name));

                case UserActionType.Approve: return string.Empty;
                case UserActionType.MarkRead: return string.Empty;

                // Passed without a cast because the template has no placeholders; the lambda
                // returns the template text unchanged.
                case UserActionType.Login: return GetDescription(
                    action, type, null,
                    (json, template) => template);

                case UserActionType.LoginFail: return GetDescription(
                    action, type, null,
                    (json, template) => template);

                case UserActionType.LoginFaild: return string.Empty;

                case UserActionType.Exit: return GetDescription(
                    action, type, null,
                    (json, template) => template);

                // Formats the removed user's name into the template.
                case UserActionType.DeleteUser: return GetDescription(
                    action as DeleteUserUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.FromUser.Name));

                // The first name is the removed user and the second is the user receiving the
                // documents, matching {0} and {1} in the template.
                case UserActionType.DeleteUserWithDocuments: return GetDescription(
                    action as DeleteUserUserActionJson, type, null,
                    (json, template) => string.Format(template, json?.FromUser?.Name, json?.ToUser?.Name));

                // Any type not handled above, including values added to the enum later, gets an
                // empty description.
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Builds the key from the enum name and the language, so Login with a null language
        /// becomes "Login_". Returns null when no template exists for that key, and otherwise
        /// returns whatever the format callback produces from the payload and template.
        /// </summary>
        private static string? GetDescription<T>(T json, UserActionType type, string? language, Func<T, string, string> format)
        {
            // A null language maps to an empty suffix, which is the only suffix the template table
            // uses.
            var key = type.ToString() + "_" + (language ?? string.Empty);

			// Returning before format runs means the callback never sees a missing template;
			// callers get null instead of an exception.
			if (!_actionDescriptons.TryGetValue(key, out string value))
            {
                return null;
            }
           
            // string.Format throws FormatException if the template has more placeholders than the
            // callback supplies, so a template and its lambda must change together.
            return format(json, value);
        }

        /// <summary>
        /// Templates are keyed by enum name plus "_" plus language, and only empty-language entries
        /// are defined. Placeholders {0}, {1} and {2} must line up with the argument order in the
        /// matching branch of GetUserActionDesc. With indexer-style initializers, a repeated key
        /// replaces the earlier text instead of failing.
        /// </summary>
        private static Dictionary<string, string> _actionDescriptons = new Dictionary<string, string>
        {
            [UserActionType.Login.ToString() + "_"] = "Успешная авторизация через Api",
            [UserActionType.LoginFail.ToString() + "_"] = "Неудачная попытка авторизации через Api",
            [UserActionType.Exit.ToString() + "_"] = "Выход из системы",
            [UserActionType.CreateDocument.ToString() + "_"] = "Создание документа {0} в папке {1}",
            [UserActionType.DeleteDocument.ToString() + "_"] = "Удаление документа {0} из папки {1}",
            [UserActionType.DeleteDocumentFromRecycleBin.ToString() + "_"] = "Удаление документа {0} из корзины",
            [UserActionType.DeleteDocumentFromMasterRecycleBin.ToString() + "_"] = "Удаление документа {0} из глобальной корзины",
            [UserActionType.DeleteCalendar.ToString() + "_"] = "Удаление календаря {0}",
            [UserActionType.AddToFavourites.ToString() + "_"] = "Добавление в изранное контакта {0}",
            [UserActionType.RemoveFromFavourites.ToString() + "_"] = "Удаление из избранного документа {0}",
            [UserActionType.AddLink.ToString() + "_"] = "Создание ссылки на {0} {1}",
            [UserActionType.AddIndivitualLink.ToString() + "_"] = "Создание внешней ссылки на {0} {1}",
            [UserActionType.DownloadDocumentFromDocumentStorage.ToString() + "_"] = "Скачивание документа {0}",
            [UserActionType.UploadDocumentToDocumentStorage.ToString() + "_"] = "Загрузка документа {0} в папку {1}",
            [UserActionType.DownloadDocumentFromDocumentStorageByLink2.ToString() + "_"] = "Скачивание документа {0} по ссылке",
            [UserActionType.OpenDocumentLink.ToString() + "_"] = "Открытие документа {0} по внутренней ссылке",
            [UserActionType.OpenDocumentLink2.ToString() + "_"] = "Открытие документа {0} по внешней ссылке",
            [UserActionType.EditDocument.ToString() + "_"] = "Редактирование документа {0}",
            [UserActionType.EventShare.ToString() + "_"] = "Предоставлен доступа к событиям {0} для {1}",
            [UserActionType.CalendarShare.ToString() + "_"] = "Предоставлен доступа к календарям {0} для {1}",
            [UserActionType.ProjectShare.ToString() + "_"] = "Предоставлен доступа к проектам {0} для {1}",
            [UserActionType.DeleteEvent.ToString() + "_"] = "Удаление события {0}",
            [UserActionType.GetDocuments.ToString() + "_"] = "Получение списка документов папки {0}",
            [UserActionType.RecoverDirectory.ToString() + "_"] = "Восстановление папки {0} в папку {1}",
            [UserActionType.MoveDocument.ToString() + "_"] = "Перемещение документа {0} из папки {1} в папку {2}",
            [UserActionType.DeleteDirectory.ToString() + "_"] = "Удаление папки {0}",
            [UserActionType.DeleteUser.ToString() + "_"] = "Удаление пользователя {0}",
            [UserActionType.DeleteUserWithDocuments.ToString() + "_"] = "Удаление пользователя {0} с переносом документов пользователю {1}",
        };

        /// <summary>
        /// Short labels keyed by the enum's numeric value, read through UserActionTypeName and
        /// exposed as a whole by ListOfActions. A type missing here gets an empty label even if it
        /// has a description template above.
        /// </summary>
        private static Dictionary<long, string> _listOfActions = new Dictionary<long, string>
        {
            [(long)UserActionType.Login] = "Успешная авторизация",
            [(long)UserActionType.LoginFail] = "Неудачная попытка ",
            [(long)UserActionType.Exit] = "Выход из системы",
            [(long)UserActionType.CreateDocument] = "Создание документа",
            [(long)UserActionType.DeleteDocument] = "Удаление документа из папки",
            [(long)UserActionType.DeleteDocumentFromRecycleBin] = "Удаление документа из корзины",
            [(long)UserActionType.DeleteDocumentFromMasterRecycleBin] = "Удаление документа из глобальной корзины",
            [(long)UserActionType.DeleteCalendar] = "Удаление календаря",
            [(long)UserActionType.AddToFavourites] = "Добавление в избранное контакта",
            [(long)UserActionType.RemoveFromFavourites] = "Удаление из избранного документа",
            [(long)UserActionType.AddLink] = "Создание ссылки",
            [(long)UserActionType.AddIndivitualLink] = "Создание внешней ссылки",
            [(long)UserActionType.DownloadDocumentFromDocumentStorage] = "Скачивание документа",
            [(long)UserActionType.UploadDocumentToDocumentStorage] = "Загрузка документа",
            [(long)UserActionType.DownloadDocumentFromDocumentStorageByLink2] = "Скачивание документа по ссылке",
            [(long)UserActionType.OpenDocumentLink] = "Открытие документа",
            [(long)UserActionType.OpenDocumentLink2] = "Открытие документа по внешней ссылке",
            [(long)UserActionType.EditDocument] = "Редактирование документа",
            [(long)UserActionType.EventShare] = "Предоставление доступа к событию",
            [(long)UserActionType.CalendarShare] = "Предоставление доступа к календарю",
            [(long)UserActionType.ProjectShare] = "Предоставление доступа к проекту",
            [(long)UserActionType.DeleteDirectory] = "Удаление папки",
            [(long)UserActionType.DeleteEvent] = "Удаление события",
            [(long)UserActionType.GetDocuments] = "Получение списка документов",
            [(long)UserActionType.RecoverDirectory] = "Восстановление папки",
            [(long)UserActionType.MoveDocument] = "Перемещение документа",
            [(long)UserActionType.DeleteUser] = "Удаление пользователя",
            [(long)UserActionType.DeleteUserWithDocuments] = "Удаление пользователя с переносом документов",
        };
    }
}

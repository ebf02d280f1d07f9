/*
 * Extension methods that turn entity and notification types into display names and absolute web
 * links, and that classify user action types by module. Every URL builder reads a base address
 * from IMessageSettingsService by key and appends a fixed path. Ids are formatted with the
 * invariant culture, and a null id becomes 0, except in GetDocumentUrl, which returns an empty
 * string. The GetEntityUrl overloads only choose a builder, so one builder's path change reaches
 * every type routed to it. Two private tables hold description texts for user action types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.UserActions;

public static class UserActionsHelper
{
    #region Публичные методы расширения

    /// <summary>
    /// Название типа сущности
    /// </summary>
    public static string EntityTypeName(this EntityTypes type, string culture)
    {
        // Any non-blank culture other than the exact string "ru" returns the enum name. The
        // comparison is case-sensitive, so "RU" and "ru-RU" also get the enum name, while a null,
        // empty or whitespace culture falls through to the built-in names.
        if (!string.IsNullOrWhiteSpace(culture) && culture!="ru")
        {
            return type.ToString();
        }

        // Only eight types have names here; any other type, such as Room, returns an empty string
        // for "ru" or a blank culture.
        switch (type)
        {
            case EntityTypes.Calendar:
                return "Календарь";
            case EntityTypes.Folder:
                return "Папка";
            case EntityTypes.Document:
                return "Документ";
            case EntityTypes.Event:
                return "Событие";
            case EntityTypes.File:
                return "Файл";
            case EntityTypes.Role:
                return "Роль";
            case EntityTypes.Project:
                return "Проект";
            case EntityTypes.EmailAttachment:
                return "Вложение почты";
        }

        return string.Empty;
    }

    /// <summary>
    /// Строит ссылку на документ, папку, событие и т.д. в зависимости от переданного типа уведомления
    /// </summary>
    public static string GetEntityUrl(this IMessageSettingsService messageSettingsService,
        UserNotificationType type, long? id)
    {
        // Each group of case labels falls through to one builder; unlisted types reach the
        // empty-string return after the switch and never throw.
        switch (type)
        {
            case UserNotificationType.GROUP_CHAT_CREATED:
            case UserNotificationType.GROUP_CHAT_MADE_ADMIN:
            case UserNotificationType.GROUP_CHAT_RENAME:
                return messageSettingsService.GetFolderUrl(id);
            // This group links through GetDocumentUrl, so a null id yields an empty string here,
            // while the other groups yield a link ending in /0.
            case UserNotificationType.DocumentShare:
            case UserNotificationType.DirectoryShare:
            case UserNotificationType.CollaboraNotification:
            case UserNotificationType.TaskCommentAdded:
            case UserNotificationType.TaskDescriptionMention:
            case UserNotificationType.TaskCommentMention:
            case UserNotificationType.TaskChecklistMention:
            case UserNotificationType.WikiPageMention:
            case UserNotificationType.WikiSectionMention:
            case UserNotificationType.WikiCommentMention:
            case UserNotificationType.DocumentMention:
                return messageSettingsService.GetDocumentUrl(id);
            case UserNotificationType.TaskReminder:
                return messageSettingsService.GetProjectUrl(id);
            case UserNotificationType.RoomMessageFile:
                return messageSettingsService.GetRoomsUrl(id);
        }

        return string.Empty;
    }

    /// <summary>
    /// Строит ссылку на документ, папку, событие и т.д. в зависимости от переданного типа сущности
    /// </summary>
    public static string GetEntityUrl(this IMessageSettingsService messageSettingsService, EntityTypes type, long? id, DateTime? dateTime = null)
    {
        // Only Event uses dateTime. Unlisted types, including File, Role and Calendar, return an
        // empty string, so callers that need a role or profile link must call those builders
        // directly.
        switch (type)
        {
            case EntityTypes.Folder:
                return messageSettingsService.GetFolderUrl(id);
            case EntityTypes.Document:
                return messageSettingsService.GetDocumentUrl(id);
            case EntityTypes.Project:
                return messageSettingsService.GetProjectUrl(id);
            case EntityTypes.Room:
                return messageSettingsService.GetRoomsUrl(id);
            case EntityTypes.Event:
                return messageSettingsService.GetEventUrl(id, dateTime);
        }

        return string.Empty;
    }

    /// <summary>
    /// Ссылка на вебклиент хранилища
    /// </summary>
    public static string GetProjectTaskUrl(this IMessageSettingsService messageSettingsService, string task)
    {
        // An extension method can be called on a null receiver, so each builder throws
        // ArgumentNullException up front rather than failing inside GetByKey.
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // task is appended as given, without URL encoding; concatenating a null task leaves the
        // link ending in /issues/.
        return messageSettingsService.GetByKey(MessageKeys.ProjectsUrl) + "/issues/" + task;
    }
    /// <summary>
    /// Url в вебклиенте для перехода к задачам спринта
    /// </summary>
    public static string GetProjectSprintUrl(this IMessageSettingsService messageSettingsService, long sprintId)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Example: sprintId 42 gives {ProjectsUrl}/sprints/list/42.
        return $"{messageSettingsService.GetByKey(MessageKeys.ProjectsUrl)}/sprints/list/{sprintId}";
    }

    public static string GetDocumentUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // The id is checked before the service, so a null id returns an empty string even if the
        // service is null.
        if(!id.HasValue)
            return string.Empty;
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Invariant formatting keeps the id as plain digits whatever the thread culture, so id
        // 12345 gives {SiteUrl}/doc.html?id=12345.
        return messageSettingsService.GetByKey(MessageKeys.SiteUrl) + "/doc.html?id=" + id.Value.ToString(CultureInfo.InvariantCulture);
    }

    public static string GetDocumentDownloadUrl(this IMessageSettingsService messageSettingsService, long documentId, long fileId)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // This builder reads SiteUrl through GetDefault with SiteUrlDefault, so its base follows
        // that call's fallback handling rather than plain GetByKey.
        var baseUrl = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
        // Example: documentId 7 with fileId 3 gives
        // {base}/api/v1/Documents/Download?id=7&fileId=3.
        return $"{baseUrl}/api/v1/Documents/Download?id={documentId}&fileId={fileId}";
    }
    public static string GetFolderUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // A null id is written as 0, so the result is {SiteUrl}/docs/0 rather than an empty
        // string.
        return messageSettingsService.GetByKey(MessageKeys.SiteUrl) + "/docs/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }

    public static string GetProfileUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Profile links use the admin base address, not the site base.
        return messageSettingsService.GetByKey(MessageKeys.AdminUrl) + "/profile/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }

    public static string GetProjectUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Project links use the projects base at /folders/{id}, with null written as 0.
        return messageSettingsService.GetByKey(MessageKeys.ProjectsUrl) + "/folders/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }
    public static string GetCustomerUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
	    ArgumentNullException.ThrowIfNull(messageSettingsService);
	    // Customer links share the projects base and use /organizations/{id}.
	    return messageSettingsService.GetByKey(MessageKeys.ProjectsUrl) + "/organizations/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Возвращает ссылку с идентификаторами для вставки в документ
    /// </summary>
    public static string GetLinkUrl(this IMessageSettingsService messageSettingsService, LinkItem link)
    {
        // The link is checked before the service, so a null link returns an empty string without
        // throwing.
        if (link is null)
            return string.Empty;
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Only BusinessProcessTask links use the short /link/{Uid} form. Every other lifetime
        // produces doc.html?{Uid}_{EntityId}, so Uid abc with EntityId 9 gives doc.html?abc_9.
        if (link.LifeTime == LinkLifeTimeType.BusinessProcessTask)
            return messageSettingsService.GetByKey(MessageKeys.SiteUrl) + "/link/" + link.Uid;
        else
            return $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/doc.html?{link.Uid}_{link.EntityId}";
    }

	/// <summary>
	/// Ссылка на вебклиент хранилища
	/// </summary>
	public static string GetRoleUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Role links use the admin base address at /roles/{id}.
        return messageSettingsService.GetByKey(MessageKeys.AdminUrl) + "/roles/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }

    public static string GetRoomsUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // Room links sit under the site base at /rooms/{id}, with null written as 0.
        return messageSettingsService.GetByKey(MessageKeys.SiteUrl) + "/rooms/" + (id ?? 0).ToString(CultureInfo.InvariantCulture);
    }

    public static string GetEventUrl(this IMessageSettingsService messageSettingsService, long? id, DateTime? dateTime)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        // A null dateTime becomes DateTime.MinValue. The round-trip "o" format and invariant id
        // formatting keep the path identical on any server culture.
        return 
            $"{messageSettingsService.GetByKey(MessageKeys.CalendarUrl)}/event/{(id ?? 0).ToString(CultureInfo.InvariantCulture)}/{dateTime.GetValueOrDefault().ToString("o")}";
    }

    /// <summary>
    /// Сопоставляет тип действия с индивидуальным кодом модуля
    /// </summary>
    public static Modules GetModule(this UserActionType type)
    {
	    // Stacked case labels share the return that follows them, so placing a label in a group
	    // selects that group's module. Every unlisted action type maps to Modules.None until a
	    // case is added here. Every action type in the two tables below has a case here, so none
	    // of them maps to None.
	    switch (type)
	    {
		    // Код модуля: 2 (Календарь)
		    case UserActionType.DeleteCalendar:
		    case UserActionType.AddEvent:
		    case UserActionType.EntityShareEvent:
		    case UserActionType.EntityShareCalendar:
		    case UserActionType.DeleteEvent:
			    return Modules.Calendar;
		    // Код модуля: 3 (Документы)
		    case UserActionType.AddDocument:
		    case UserActionType.AddLink:
		    case UserActionType.AddExternalLink:
		    case UserActionType.AddFavoriteDocument:
		    case UserActionType.GetDocuments:
		    case UserActionType.DownloadDocument:
		    case UserActionType.UploadDocument:
		    case UserActionType.DownloadDocumentByLink:
		    case UserActionType.DocumentOpen:
		    case UserActionType.DocumentOpenUid:
		    case UserActionType.DocumentEdit:
		    case UserActionType.DeleteDocument:
		    case UserActionType.DeleteDirectory:
		    case UserActionType.RestoreDirectory:
		    case UserActionType.DeleteTrashDocument:
		    case UserActionType.DeleteGlobalTrashDocument:
		    case UserActionType.MoveDocument:
			    return Modules.Disk;
		    // Код модуля: 8 (Контакты)
		    case UserActionType.AddFavoriteContact:
			    return Modules.Contacts;
		    // Код модуля: 10 (Проекты)
		    case UserActionType.EntityShareProjects:
			    return Modules.Projects;
		    // Код модуля: 4 (Администрирование)
		    case UserActionType.UserLogin:
		    case UserActionType.AuthError:
		    case UserActionType.Logout:
		    case UserActionType.DeleteUser:
		    case UserActionType.MigrateUserData:
		    case UserActionType.BlockUser:
		    case UserActionType.ImpersonationLogin:
		    case UserActionType.ImpersonationEnd:
		    case UserActionType.ImpersonationExpired:
		    case UserActionType.ImpersonationRevoked:
		    case UserActionType.ImpersonationAction:
                return Modules.Admin;
            default:
                return Modules.None;
        }
    }
    #endregion

    /// <summary>
    /// Keys are the action type name followed by an underscore, such as "MoveDocument_", and values
    /// are composite format templates filled by position. MoveDocument takes three arguments ({0},
    /// {1}, {2}), entries such as AddDocument and MigrateUserData take two, and the login and
    /// logout entries take none. A duplicate key in this initializer throws when the class is first
    /// initialized, which breaks every method of the class.
    /// </summary>
    private static Dictionary<string, string> _actionDescriptons = new Dictionary<string, string>
    {
        { $"{UserActionType.UserLogin}_", "Успешная авторизация через Api" },
        { $"{UserActionType.AuthError}_", "Неудачная попытка авторизации через Api" },
        { $"{UserActionType.Logout}_", "Выход из системы" },
        { $"{UserActionType.AddDocument}_", "Создание документа {0} в папке {1}" },
        { $"{UserActionType.DeleteDocument}_", "Удаление документа {0} из папки {1}" },
        { $"{UserActionType.DeleteTrashDocument}_", "Удаление документа {0} из корзины" },
        { $"{UserActionType.DeleteGlobalTrashDocument}_", "Удаление документа {0} из глобальной корзины" },
        { $"{UserActionType.DeleteCalendar}_", "Удаление календаря {0}" },
        { $"{UserActionType.AddFavoriteContact}_", "Добавление контакта {0} в избранное" },
        { $"{UserActionType.AddFavoriteDocument}_", "Добавление документа {0} в избранное" },
        { $"{UserActionType.AddLink}_", "Создание ссылки на {0} {1}" },
        { $"{UserActionType.AddExternalLink}_", "Создание внешней ссылки на {0} {1}" },
        { $"{UserActionType.DownloadDocument}_", "Скачивание документа {0}" },
        { $"{UserActionType.UploadDocument}_", "Загрузка документа {0} в папку {1}" },
        { $"{UserActionType.DownloadDocumentByLink}_", "Скачивание документа {0} по ссылке" },
        { $"{UserActionType.DocumentOpen}_", "Открытие документа {0} по внутренней ссылке" },
        { $"{UserActionType.DocumentOpenUid}_", "Открытие документа {0} по внешней ссылке" },
        { $"{UserActionType.DocumentEdit}_", "Редактирование документа {0}" },
        { $"{UserActionType.EntityShareEvent}_", "Предоставление доступа к событиям {0} для {1}" },
        { $"{UserActionType.EntityShareCalendar}_", "Предоставление доступа к календарям {0} для {1}" },
        { $"{UserActionType.EntityShareProjects}_", "Предоставление доступа к проектам {0} для {1}" },
        { $"{UserActionType.DeleteEvent}_", "Удаление события {0}" },
        { $"{UserActionType.GetDocuments}_", "Получение списка документов папки {0}" },
        { $"{UserActionType.RestoreDirectory}_", "Восстановление папки {0} в папку {1}" },
        { $"{UserActionType.MoveDocument}_", "Перемещение документа {0} из папки {1} в папку {2}" },
        { $"{UserActionType.DeleteDirectory}_", "Удаление папки {0}" },
        { $"{UserActionType.DeleteUser}_", "Удаление пользователя {0}" },
        { $"{UserActionType.MigrateUserData}_", "Удаление пользователя {0} с переносом документов пользователю {1}" },
    };

    /// <summary>
    /// Keyed by the numeric value of the action type rather than its name, so renaming a member
    /// keeps its entry while renumbering a member changes its key. Holds one short label per
    /// action, covering the same 28 action types as the descriptions table. Two members sharing a
    /// value would collide and throw at type initialization.
    /// </summary>
    private static Dictionary<long, string> _listOfActions = new Dictionary<long, string>
    {
        { (long)UserActionType.UserLogin, "Успешная авторизация" },
        { (long)UserActionType.AuthError, "Неудачная попытка авторизации" },
        { (long)UserActionType.Logout, "Выход из системы" },
        { (long)UserActionType.AddDocument, "Создание документа" },
        { (long)UserActionType.DeleteDocument, "Удаление документа из папки" },
        { (long)UserActionType.DeleteTrashDocument, "Удаление документа из корзины" },
        { (long)UserActionType.DeleteGlobalTrashDocument, "Удаление документа из глобальной корзины" },
        { (long)UserActionType.DeleteCalendar, "Удаление календаря" },
        { (long)UserActionType.AddFavoriteContact, "Добавление контакта в избранное" },
        { (long)UserActionType.AddFavoriteDocument, "Добавление документа в избранное" },
        { (long)UserActionType.AddLink, "Создание ссылки" },
        { (long)UserActionType.AddExternalLink, "Создание внешней ссылки" },
        { (long)UserActionType.DownloadDocument, "Скачивание документа" },
        { (long)UserActionType.UploadDocument, "Загрузка документа" },
        { (long)UserActionType.DownloadDocumentByLink, "Скачивание документа по ссылке" },
        { (long)UserActionType.DocumentOpen, "Открытие документа" },
        { (long)UserActionType.DocumentOpenUid, "Открытие документа по внешней ссылке" },
        { (long)UserActionType.DocumentEdit, "Редактирование документа" },
        { (long)UserActionType.EntityShareEvent, "Предоставление доступа к событию" },
        { (long)UserActionType.EntityShareCalendar, "Предоставление доступа к календарю" },
        { (long)UserActionType.EntityShareProjects, "Предоставление доступа к проекту" },
        { (long)UserActionType.DeleteDirectory, "Удаление папки" },
        { (long)UserActionType.DeleteEvent, "Удаление события" },
        { (long)UserActionType.GetDocuments, "Получение списка документов" },
        { (long)UserActionType.RestoreDirectory, "Восстановление папки" },
        { (long)UserActionType.MoveDocument, "Перемещение документа" },
        { (long)UserActionType.DeleteUser, "Удаление пользователя" },
        { (long)UserActionType.MigrateUserData, "Удаление пользователя с переносом документов" },
    };
}

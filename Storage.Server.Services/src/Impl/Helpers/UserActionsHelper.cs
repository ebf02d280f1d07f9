using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.UserActions.Entities;
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Impl.Helpers;

/// <summary>
/// Хелпер для действий пользователей
/// </summary>
public static class UserActionsHelper
{
    /// <summary>
    /// Расширение для получения названия типа сущности
    /// </summary>
    /// <param name="type">Тип сущности</param>
    /// <param name="culture">Код культуры</param>
    /// <returns>Название типа</returns>
    public static string EntityTypeName(this EntityTypes type, string culture)
    {
        // A null, empty or whitespace culture is treated as Russian. The comparison is exact and
        // case-sensitive, so "RU" or "ru-RU" falls through to the enum member name, e.g. "Folder".
        if (!string.IsNullOrWhiteSpace(culture) && culture != "ru")
        {
            // Non-Russian cultures get the raw enum member name, with no translation.
            return type.ToString();
        }

        // Types not listed here, including any added to EntityTypes later, produce an empty string
        // rather than their enum name.
        return type switch
        {
            EntityTypes.Calendar => "Календарь",
            EntityTypes.Folder => "Папка",
            EntityTypes.Document => "Документ",
            EntityTypes.CalendarEvent => "Событие",
            EntityTypes.File => "Файл",
            EntityTypes.Role => "Роль",
            EntityTypes.Project => "Проект",
            EntityTypes.MailAttachment => "Вложение почты",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Расширение для получения названия модуля
    /// </summary>
    /// <param name="module">Название модуля</param>
    /// <param name="culture">Код культуры</param>
    /// <returns>Название модуля</returns>
    public static string ModuleName(this Modules module, string culture)
    {
        // Same culture rule as EntityTypeName: a blank culture or exactly "ru" selects Russian
        // names, and every other value returns the enum member name.
        if (!string.IsNullOrWhiteSpace(culture) && culture != "ru")
        {
            // For non-Russian cultures Modules.None still comes back as "None" here, while the
            // Russian branch returns an empty string for it.
            return module.ToString();
        }

        // Modules.None and any unlisted module both map to an empty string, so callers cannot tell
        // them apart by the result.
        return module switch
        {
            Modules.None => string.Empty,
            Modules.Mail => "Почта",
            Modules.Calendar => "Календарь",
            Modules.Disk => "Диск",
            Modules.Admin => "Админ",
            Modules.Graph => "Графика",
            Modules.Payments => "Платежи",
            Modules.Contacts => "Контакты",
            Modules.Teams => "Команды",
            Modules.Projects => "Проекты",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Получение ссылки на элемент по его типу
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="type">Тип нотификации</param>
    /// <param name="id">Идентификатор элемента</param>
    /// <returns>Ссылка на сущность</returns>
    public static string GetEntityUrl(this IMessageSettingsService messageSettingsService, UserNotificationType type, long? id)
    {
        // Only these four notification types produce a link; every other type yields an empty
        // string. FileRevert deliberately points to a folder link, not a document link.
        return type switch
        {
            UserNotificationType.FileRevert => GetFolderUrl(messageSettingsService, id),
            UserNotificationType.DocumentRevert => GetDocumentUrl(messageSettingsService, id),
            UserNotificationType.ProjectMemberWasDeleted => GetProjectUrl(messageSettingsService, id),
            UserNotificationType.RoomReturned => GetRoomsUrl(messageSettingsService, id),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Получение ссылки на задачу в проекте
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="sprintId">Идентификатор спринта в котором находится задача</param>
    /// <param name="taskId">Идентификатор задачи</param>
    /// <returns>Ссылка на задачу </returns>
    public static string GetProjectTaskUrl(this IMessageSettingsService messageSettingsService, long sprintId, long taskId)
    {
        // The link is built from the ProjectsUrl setting, e.g. sprintId 7 and taskId 15 give
        // "{ProjectsUrl}/sprints/list/7?task=15". No trailing-slash handling is done, so the
        // setting is expected to end without "/".
        return $"{messageSettingsService.Get(MessageKeys.ProjectsUrl)}/sprints/list/{sprintId}?task={taskId}";
    }

    /// <summary>
    /// Получение ссылки на спринт в проекте
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="sprintId">Идентификатор спринта</param>
    /// <returns>Ссылка на спринт </returns>
    public static string GetProjectSprintUrl(this IMessageSettingsService messageSettingsService, long sprintId)
    {
        // Same path as the task link without the query part, e.g. sprintId 7 gives
        // "{ProjectsUrl}/sprints/list/7".
        return $"{messageSettingsService.Get(MessageKeys.ProjectsUrl)}/sprints/list/{sprintId}";
    }

    /// <summary>
    /// Формирует ссылку для происшествия с документом
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор документа</param>
    /// <returns>Ссылка на документ</returns>
    public static string GetDocumentUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // A missing id produces an empty string instead of a link, unlike the other id-based
        // builders here, which substitute 0.
        if (id == null) return string.Empty;
        // Example: id 42 gives "{SiteUrl}/doc.html?id=42".
        return messageSettingsService.Get(MessageKeys.SiteUrl) + "/doc.html?id=" + id.Value;
    }

    /// <summary>
    /// Формирует ссылку для происшествия с папкой
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор папки</param>
    /// <returns>Ссылка на папку</returns>
    public static string GetFolderUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // A null id is replaced by 0, so the result is "{SiteUrl}/docs/0" rather than an empty
        // string.
        return messageSettingsService.Get(MessageKeys.SiteUrl) + "/docs/" + id.GetValueOrDefault();
    }
    /// <summary>
    /// Формирует ссылку на профиль пользователя
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор пользователя</param>
    /// <returns>Ссылка на профиль</returns>
    public static string GetProfileUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // Profile links are built from AdminUrl, not SiteUrl. A null id gives
        // "{AdminUrl}/profile/0".
        return messageSettingsService.Get(MessageKeys.AdminUrl) + "/profile/" + id.GetValueOrDefault();
    }
    /// <summary>
    /// Формирует ссылку на проект
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор проекта</param>
    /// <returns>Ссылка на проект</returns>
    public static string GetProjectUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // Project links use the "/folders/" path under ProjectsUrl. A null id gives
        // "{ProjectsUrl}/folders/0".
        return messageSettingsService.Get(MessageKeys.ProjectsUrl) + "/folders/" + id.GetValueOrDefault();
    }
    /// <summary>
    /// Формирует ссылку на организацию
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор организации</param>
    /// <returns>Ссылка на организацию</returns>
    public static string GetCustomerUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // Organization links also live under ProjectsUrl. A null id gives
        // "{ProjectsUrl}/organizations/0".
        return messageSettingsService.Get(MessageKeys.ProjectsUrl) + "/organizations/" + id.GetValueOrDefault();
    }

    /// <summary>
    /// Формирует ссылку для происшествия со ссылкой
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="link">Ссылка</param>
    /// <returns>Ссылка на документ</returns>
    public static string GetLinkUrl(this IMessageSettingsService messageSettingsService, LinkItem link)
    {
        // A null link yields an empty string, so callers can pass an optional link without
        // checking it first.
        if (link == null) return string.Empty;
        // Links with a one-day lifetime use the short "/link/{Uid}" form and do not include the
        // entity id.
        if (link.LifeTime == LinkLifeTimeType.OneDay) return messageSettingsService.Get(MessageKeys.SiteUrl) + "/link/" + link.Uid;
        // Every other lifetime joins the uid and the entity id with an underscore, e.g. Uid "abc"
        // and EntityId 42 give "{SiteUrl}/doc.html?abc_42".
        return $"{messageSettingsService.Get(MessageKeys.SiteUrl)}/doc.html?{link.Uid}_{link.EntityId}";
    }

    /// <summary>
    /// Формирует ссылку на роль
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор роли</param>
    /// <returns>Ссылка на роль</returns>
    public static string GetRoleUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // Role links are built from AdminUrl. A null id gives "{AdminUrl}/roles/0".
        return messageSettingsService.Get(MessageKeys.AdminUrl) + "/roles/" + id.GetValueOrDefault();
    }
    /// <summary>
    /// Формирует ссылку на комнату
    /// </summary>
    /// <param name="messageSettingsService">Сервис с ссылками</param>
    /// <param name="id">Идентификатор комнаты</param>
    /// <returns>Ссылка на комнату</returns>
    public static string GetRoomsUrl(this IMessageSettingsService messageSettingsService, long? id)
    {
        // Room links are built from SiteUrl. A null id gives "{SiteUrl}/rooms/0".
        return messageSettingsService.Get(MessageKeys.SiteUrl) + "/rooms/" + id.GetValueOrDefault();
    }

    /// <summary>
    /// Список описаний доступных типов
    /// </summary>
    private static Dictionary<string, string> _actionDescriptons = new()
    {
        { UserActionType.AuthorizeLoginInApiSuccess + "_", "Успешная авторизация через Api" },
        { UserActionType.AuthorizeLoginInApiFail + "_", "Неудачная попытка авторизации через Api" },
        { UserActionType.AuthorizeLoginOutApiSuccess + "_", "Выход из системы" },

        { UserActionType.FileAdd + "_", "Создание документа {0} в папке {1}" },
        { UserActionType.FileDeleted + "_", "Удаление документа {0} из папки {1}" },
        { UserActionType.FileDeletedFromTrash + "_", "Удаление документа {0} из корзины" },
        { UserActionType.FileDeletedFromTrashGlobal + "_", "Удаление документа {0} из глобальной корзины" },
        { UserActionType.CalendarDelete + "_", "Удаление календаря {0}"},
        { UserActionType.UserContactAddToFavorite + "_", "Добавление в изранное контакта {0}" },
        { UserActionType.FileAddToFavorite + "_", "Добавление в изранное документа {0}" },
        { UserActionType.UserLinkForDocument + "_", "Создание ссылки на {0} {1}" },
        { UserActionType.UserLinkOpenForDocument + "_", "Создание внешней ссылки на {0} {1}" },
        { UserActionType.DownloadFileCommand + "_", "Скачивание документа {0}" },
        { UserActionType.DownloadFileCommandToFolder + "_", "Загрузка документа {0} в папку {1}" },
        { UserActionType.DownloadFileCommandByLink + "_", "Скачивание документа {0} по ссылке" },
        { UserActionType.OpenFileCommandByInnerLink + "_", "Открытие документа {0} по внутренней ссылке" },
        { UserActionType.OpenFileCommandByLink + "_", "Открытие документа {0} по внешней ссылке" },
        { UserActionType.SaveFileCommand + "_", "Редактирование документа {0}" },
        { UserActionType.GetListOfUsersCanAccessToCalendarEvent + "_", "Предоставлен доступа к событиям {0} для {1}" },
        { UserActionType.GetListOfUsersCanAccessToCalendar + "_", "Предоставлен доступа к календарям {0} для {1}" },
        { UserActionType.GetListOfUsersCanAccessToProject + "_", "Предоставлен доступа к проектам {0} для {1}" },
        { UserActionType.CalendarDeleteEvents + "_", "Удаление события {0}" },
        { UserActionType.GetFilesByFolder + "_", "Получение списка документов папки {0}" },
        { UserActionType.FileRevert + "_", "Восстановление папки {0} в папку {1}" },
        { UserActionType.FileMoved + "_", "Перемещение документа {0} из папки {1} в папку {2}" },
        { UserActionType.FileFolderDeleteSx + "_", "Удаление папки {0}" },
        { UserActionType.AdminUserDelete + "_", "Удаление пользователя {0}" },
        { UserActionType.AdminUserDeleteWithMoveDocuments + "_", "Удаление пользователя {0} с переносом документов пользователю {1}" },
    };

    /// <summary>
    /// Список описаний доступных типов
    /// </summary>
    private static Dictionary<long, string> _listOfActions = new()
    {
        {(long)UserActionType.AuthorizeLoginInApiSuccess, "Успешная авторизация"},
        {(long)UserActionType.AuthorizeLoginInApiFail, "Неудачная попытка "},
        {(long)UserActionType.AuthorizeLoginOutApiSuccess, "Выход из системы"},

        {(long)UserActionType.FileAdd, "Создание документа"},
        {(long)UserActionType.FileDeleted, "Удаление документа из папки"},
        {(long)UserActionType.FileDeletedFromTrash, "Удаление документа из корзины"},
        {(long)UserActionType.FileDeletedFromTrashGlobal, "Удаление документа из глобальной корзины"},
        {(long)UserActionType.CalendarDelete, "Удаление календаря"},
        {(long)UserActionType.UserContactAddToFavorite, "Добавление в избранное контакта"},
        {(long)UserActionType.FileAddToFavorite, "Добавление в избранное документа"},
        {(long)UserActionType.UserLinkForDocument, "Создание ссылки"},
        {(long)UserActionType.UserLinkOpenForDocument, "Создание внешней ссылки"},
        {(long)UserActionType.DownloadFileCommand, "Скачивание документа"},
        {(long)UserActionType.DownloadFileCommandToFolder, "Загрузка документа"},
        {(long)UserActionType.DownloadFileCommandByLink, "Скачивание документа по ссылке"},
        {(long)UserActionType.OpenFileCommandByInnerLink, "Открытие документа"},
        {(long)UserActionType.OpenFileCommandByLink, "Открытие документа по внешней ссылке"},
        {(long)UserActionType.SaveFileCommand, "Редактирование документа"},
        {(long)UserActionType.GetListOfUsersCanAccessToCalendarEvent, "Предоставление доступа к событию"},
        {(long)UserActionType.GetListOfUsersCanAccessToCalendar, "Предоставление доступа к календарю"},
        {(long)UserActionType.GetListOfUsersCanAccessToProject, "Предоставление доступа к проекту"},
        {(long)UserActionType.FileFolderDeleteSx, "Удаление папки"},
        {(long)UserActionType.CalendarDeleteEvents, "Удаление события"},
        {(long)UserActionType.GetFilesByFolder, "Получение списка документов"},
        {(long)UserActionType.FileRevert, "Восстановление папки"},
        {(long)UserActionType.FileMoved, "Перемещение документа"},
        {(long)UserActionType.AdminUserDelete, "Удаление пользователя"},
        {(long)UserActionType.AdminUserDeleteWithMoveDocuments, "Удаление пользователя с переносом документов"},
    };
}

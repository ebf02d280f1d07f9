using System.Globalization;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
/// Members of UserActionService that no built piece holds: the async save, the document repository that the
/// monitoring marks read, the export texts, and the helpers that GetUserActionDesc and the titles use.
/// </summary>
public sealed partial class UserActionService : IUserActionService, IDisposable
{
    private const string ExportHeaderKey = "UserActionMessages.ExportHeader";
    private const string ExportHeaderRu =
        "IP-адрес;Браузер;Платформа;Дата;Пользователь;Почта;Логин;Страница;Действие;Старое значение;Новое значение;Тип действия;Тип объекта;Продукт;Модуль;ID действия;ID объекта;Начало периода;Конец периода";
    private const string ExportHeaderEn =
        "IP-address;Browser;Platform;Date;User;Email;Login;Page;Action;Old value;New value;Action type;Object type;Product;Module;actionID;Object ID;Period start;Period end";
    private const string ExportFileNameKey = "UserActionMessages.ExportFileName";
    private const string ExportFileNameRu = "Активность пользователей";
    private const string ExportFileNameEn = "User activity";

    private readonly IDocumentRepository _documentRepository;

    private Dictionary<string, Dictionary<string, string>>? _actionTypeNamesByCulture;

    /// <summary>
    /// Localized names of action kinds that are not UserActionType members (e.g. "ImportUsersFile"), per culture,
    /// read once from the "UserActionMessages.Localization" settings that also hold the action type texts.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> _actionTypeNames
    {
        get
        {
            if (_actionTypeNamesByCulture != null)
            {
                return _actionTypeNamesByCulture;
            }

            var result = new Dictionary<string, Dictionary<string, string>>();
            foreach (var locale in new[] { CultureConst.Ru, CultureConst.En })
            {
                var localization = _messageSettingsService.GetByKey("UserActionMessages.Localization", locale);
                if (!string.IsNullOrEmpty(localization) &&
                    JsonHelper.TryParseJson<UserActionLocalizationContainer>(localization, out var container) &&
                    container.Types.FastAny())
                {
                    result[locale] = container.Types
                        .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(x => x.Key, x => x.First().Value, StringComparer.OrdinalIgnoreCase);
                }
            }

            return _actionTypeNamesByCulture = result;
        }
    }

    /// <summary>
    /// Async counterpart of <see cref="Save"/>: the items are cloned (Obj serialized to Json) and queued for the
    /// background writer; when the queue stays full past the enqueue timeout or is already closed, they are saved
    /// at once through the same fallback as Save.
    /// </summary>
    public async Task SaveAsync(ICollection<UserActionData> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            return;
        }

        var queuedItems = items
            .Select(CloneActionForQueue)
            .ToArray();

        using var timeout = new CancellationTokenSource(EnqueueTimeout);
        try
        {
            await _auditQueue.Writer.WriteAsync(queuedItems, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Очередь аудита заполнена. Выполняется синхронное сохранение. Count={Count}",
                queuedItems.Length);
            await Task.Run(() => SaveFallback(queuedItems)).ConfigureAwait(false);
        }
        catch (ChannelClosedException exception)
        {
            _logger.LogWarning(exception,
                "Очередь аудита уже закрыта. Выполняется синхронное сохранение. Count={Count}",
                queuedItems.Length);
            await Task.Run(() => SaveFallback(queuedItems)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Localized text of a blocked upload's reason code; an unknown code is shown as it is.
    /// </summary>
    private string GetFileUploadBlockedReason(string reason, string? culture)
    {
        return reason switch
        {
            "FileTypeNotAllowed" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.FileTypeNotAllowed", culture,
                "Тип файла запрещён политикой", "File type is not allowed by policy"),
            "MimeTypeMismatch" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.MimeTypeMismatch", culture,
                "Несоответствие MIME-типа", "MIME type mismatch"),
            "FileTypeUndetermined" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.FileTypeUndetermined", culture,
                "Не удалось определить тип файла", "File type could not be determined"),
            _ => reason
        };
    }

    /// <summary>
    /// Names of the entities joined with a comma; for folder shares they are localized as directory names.
    /// </summary>
    private static string JoinEntityNames(List<UserActionEntity>? entities, UserActionType type, string culture)
    {
        if (entities == null)
        {
            return string.Empty;
        }

        var isDirectory = type is UserActionType.FileShareInternal or UserActionType.FolderShareDowngrade;
        return string.Join(",", entities.Select(x => isDirectory ? LocalizeDirectoryName(x.Name, culture) : x.Name));
    }

    /// <summary>
    /// Titles of a share: the shared entities, then the users and roles they were shared with.
    /// </summary>
    private static void AddLinkUserActionJson(EntityShareUserActionJson json, UserActionViewItem view)
    {
        ShareLinkUserActionJson(json, view);
        foreach (var user in json?.Users ?? [])
        {
            AddToTitles(user.Name, null, view, EntityTypes.User);
        }

        foreach (var role in json?.Roles ?? [])
        {
            AddToTitles(role.Name, null, view, EntityTypes.Role);
        }
    }

    /// <summary>
    /// Titles of a public link: the shared entities only (a public link names no recipients).
    /// </summary>
    private static void ShareLinkUserActionJson(EntityShareUserActionJson json, UserActionViewItem view)
    {
        foreach (var entity in json?.Entities ?? [])
        {
            AddToTitles(entity.Name, null, view, EntityTypes.Document);
        }
    }
}

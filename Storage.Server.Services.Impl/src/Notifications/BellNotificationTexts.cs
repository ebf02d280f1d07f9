/*
 * Supplies localized notification-bell texts for expiring items and DLP check results. Each text
 * is fetched by key through IMessageSettingsService, and the built-in Russian and English pair is
 * passed along as the fallback. A DLP message is built in two steps: DlpActionKey maps a scan
 * action to an action-phrase key, and that phrase fills the {0} slot of the Completed, Blocked or
 * Error sentence.
 */
using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// Тексты колокольчика уведомлений: истекающие элементы и результаты проверки DLP.
/// Текст берётся из IMessageSettingsService, а при его отсутствии используются
/// значения по умолчанию из Defaults.
/// </summary>
internal static class BellNotificationTexts
{
    public const string ExpiringSummary = "Notification.ExpiringItems.Summary";
    public const string ExpiringItemWord = "Notification.ExpiringItems.ItemWord";

    public const string DlpActionUpload = "Notification.Dlp.Action.Upload";
    public const string DlpActionDownload = "Notification.Dlp.Action.Download";
    public const string DlpActionShareInternal = "Notification.Dlp.Action.ShareInternal";
    public const string DlpActionShareGuest = "Notification.Dlp.Action.ShareGuest";
    public const string DlpActionExternalLink = "Notification.Dlp.Action.ExternalLink";
    public const string DlpActionDefault = "Notification.Dlp.Action.Default";
    public const string DlpCompleted = "Notification.Dlp.Result.Completed";
    public const string DlpBlocked = "Notification.Dlp.Result.Blocked";
    public const string DlpError = "Notification.Dlp.Result.Error";
    /// <summary>
    /// Exposes the same default table read-only, so callers can enumerate every key with its
    /// Russian and English defaults.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Ru, string En)> All => Defaults;

    /// <summary>
    /// Every key passed to Get must appear here, because Get indexes this table directly and an
    /// absent key makes the indexer throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, (string Ru, string En)> Defaults = new()
    {
        [ExpiringSummary] = ("Всего {0}: {1} и ещё {2} {3}", "Total {0}: {1} and {2} more {3}"),
        [ExpiringItemWord] = ("элемент|элемента|элементов", "item|items"),
        [DlpActionUpload] = ("загрузке", "upload"),
        [DlpActionDownload] = ("скачивании", "download"),
        [DlpActionShareInternal] = ("расшаривании для сотрудника", "sharing with an employee"),
        [DlpActionShareGuest] = ("расшаривании гостю", "sharing with a guest"),
        [DlpActionExternalLink] = ("создании внешней ссылки", "creating an external link"),
        [DlpActionDefault] = ("операции", "operation"),
        [DlpCompleted] = ("Проверка при {0} завершена успешно.", "The check during {0} completed successfully."),
        [DlpBlocked] = ("Файл заблокирован политикой DLP при {0}.", "The file was blocked by the DLP policy during {0}."),
        [DlpError] = ("Не удалось завершить проверку при {0}.", "Failed to complete the check during {0}."),
    };

    public static string Get(IMessageSettingsService messageSettingsService, string culture, string key)
        => messageSettingsService.GetLocalized(key, culture, Defaults[key]);

    /// <summary>
    /// The Russian default lists three pipe-separated plural forms and the English one lists two.
    /// The resolved string, the count and the culture go to PluralForms.Select, which picks the
    /// form.
    /// </summary>
    public static string ItemWord(IMessageSettingsService messageSettingsService, string culture, int count)
        => PluralForms.Select(Get(messageSettingsService, culture, ExpiringItemWord), count, culture);

    /// <summary>
    /// Any action without its own case falls back to the generic operation phrase, including values
    /// outside the listed ones.
    /// </summary>
    public static string DlpActionKey(DlpScanActions action) => action switch
    {
        DlpScanActions.Upload => DlpActionUpload,
        DlpScanActions.Download => DlpActionDownload,
        DlpScanActions.ShareInternal => DlpActionShareInternal,
        DlpScanActions.ShareGuest => DlpActionShareGuest,
        DlpScanActions.ExternalLink => DlpActionExternalLink,
        _ => DlpActionDefault,
    };
}

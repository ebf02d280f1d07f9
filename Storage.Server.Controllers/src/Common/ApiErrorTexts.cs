/*
 * Translates Russian API error messages into the requested culture by working out which catalog
 * entry produced each message. Each catalog entry pairs a settings key with a Russian and an
 * English template. When the type is initialized, every Russian template is compiled into an
 * anchored regex whose {n} placeholders become capture groups. Localize tries these regexes in
 * catalog order, asks the message settings service for the text of the first key that matches, and
 * puts the captured values back into that text. Messages that match no entry, and requests whose
 * culture normalizes to CultureConst.Ru, come back unchanged.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Локализация текстов ошибок API для клиентов ASP.NET-контроллеров.
/// </summary>
public static class ApiErrorTexts
{
    /// <summary>
    /// Each entry is a tuple of settings key, Russian template and English template. Localize
    /// recognizes a message only if it equals a Russian template exactly, apart from the
    /// placeholder parts, so a change in wording here or where the message is built breaks the
    /// link. Placeholders must appear in ascending order inside the Russian template, because
    /// captured values are passed to string.Format by position in order of appearance. Entry order
    /// also matters: the first entry whose pattern matches wins.
    /// </summary>
    private static readonly (string Key, string Ru, string En)[] Catalog =
    {
        ("ApiError.UserNotFoundAutoCreateDisabled",
            "Пользователь не найден, автоматическое создание отключено.",
            "User not found, automatic creation is disabled."),
        ("ApiError.InvalidVersionRestoreParams",
            "Некорректные параметры восстановления версии",
            "Invalid version restore parameters"),
        ("ApiError.ServerSaveError",
            "Ошибка сохранения сервера Id:{0};Domains:{1}",
            "Server save error Id:{0};Domains:{1}"),
        ("ApiError.NotSubscriptionGroupOwner",
            "Пользователь не является владельцем группы подписки.",
            "The user is not the owner of the subscription group."),
        ("ApiError.SystemGroupsCannotBeChanged",
            "Системные группы нельзя изменять.",
            "System groups cannot be changed."),
        ("ApiError.SystemGroupsCannotBeDeleted",
            "Системные группы нельзя удалять.",
            "System groups cannot be deleted."),
        ("ApiError.ExternalLinkCreationForbidden",
            "Доступ к созданию внешней ссылки запрещён политикой безопасности.",
            "Creating an external link is forbidden by the security policy."),
        ("ApiError.ProhibitingPolicyNameExists",
            "Политика ограничения с названием \"{0}\" уже существует.",
            "A prohibiting policy named \"{0}\" already exists."),
        ("ApiError.DlpScanStartFailed",
            "Не удалось инициировать DLP-проверку файла {0}: {1}",
            "Failed to start the DLP check for file {0}: {1}"),
        ("ApiError.InvalidExternalLinkUrlType",
            "Некорректный тип URL внешней ссылки",
            "Invalid external link URL type"),
        ("ApiError.UserExists", "Пользователь существует", "The user already exists"),
        ("ApiError.EmptyRequest", "Пустой запрос", "Empty request"),
        ("ApiError.FileNotProvided", "Файл не передан", "No file was provided"),
        ("ApiError.FileEmpty", "Файл пустой", "The file is empty"),
        ("ApiError.FileTooLarge", "Размер файла превышает лимит {0} байт",
            "The file size exceeds the limit of {0} bytes"),
        ("ApiError.InvalidFileType",
            "Недопустимый тип файла '{0}'. Допустимые типы: {1}",
            "Invalid file type '{0}'. Allowed types: {1}"),
        ("ApiError.UserNotFound", "Пользователь не найден", "User not found"),
        ("ApiError.UserHasNoContact", "У пользователя нет контактной информации",
            "The user has no contact information"),
        ("ApiError.UnknownImageFormat", "Неизвестный формат изображения", "Unknown image format"),
        ("ApiError.ConfigurationNotSet", "Конфигурация не задана.", "Configuration is not set."),
        ("ApiError.CertificateStreamNotSet", "Поток сертификата не задан.",
            "Certificate stream is not set."),
        ("ApiError.FieldRequired", "Поле {0} не заполнено.", "Field {0} is required."),
        ("ApiError.FieldMustBeUrl", "Поле {0} должно быть корректным URL.",
            "Field {0} must be a valid URL."),
        ("ApiError.FieldMustBeAbsoluteUri", "Поле {0} должно быть абсолютным URI.",
            "Field {0} must be an absolute URI."),
        ("ApiError.CertificateValidationModeNotSet",
            "Режим проверки сертификата не задан.", "Certificate validation mode is not set."),
        ("ApiError.InvalidCertificateValidationMode",
            "Недопустимый режим проверки сертификата. Допустимые значения: {0}",
            "Invalid certificate validation mode. Allowed values: {0}"),
        ("ApiError.RevocationModeNotSet",
            "Режим проверки отзыва сертификата не задан.",
            "Certificate revocation check mode is not set."),
        ("ApiError.InvalidRevocationMode",
            "Недопустимый режим проверки отзыва сертификата. Допустимые значения: {0}",
            "Invalid certificate revocation check mode. Allowed values: {0}"),
        ("ApiError.SigningCertificateRequired",
            "Для включения подписи запроса требуется загрузить сертификат или указать путь до pfx файла.",
            "To enable request signing, upload a certificate or specify the path to a pfx file."),
        ("ApiError.CertificateIdNotFound",
            "Указанный идентификатор сертификата не найден или устарел. Повторите загрузку сертификата.",
            "The specified certificate ID was not found or has expired. Upload the certificate again."),
        ("ApiError.CertificateIdWithoutCertificate",
            "Идентификатор сертификата не может быть использован без загруженного сертификата.",
            "A certificate ID cannot be used without an uploaded certificate."),
        ("ApiError.TransferSameUsers",
            "FromUserId и ToUserId не могут совпадать в одной паре",
            "FromUserId and ToUserId cannot be the same in one pair"),
        ("ApiError.TransferDuplicatePair",
            "Пара FromUserId={0}, ToUserId={1} указана в запросе более одного раза",
            "The pair FromUserId={0}, ToUserId={1} is specified more than once in the request"),
        ("ApiError.TransferMoveMultipleRecipients",
            "Перенос (Move) для FromUserId={0} указан нескольким получателям — разрешён только один получатель на пару, для нескольких получателей используйте режим Copy",
            "Move for FromUserId={0} is specified for several recipients — only one recipient per pair is allowed; use Copy mode for several recipients"),
        ("ApiError.NoRightsToDownloadTarget",
            "Нет прав на скачивание целевого документа.",
            "No rights to download the target document."),
        ("ApiError.FileScanStatusForbidsOperation",
            "Статус проверки файла не позволяет выполнить операцию.",
            "The file check status does not allow this operation."),
        ("ApiError.ChangePackageVersionNotFound",
            "Версия для пакета изменений не найдена",
            "Version for the change package not found"),
        ("ApiError.ChangePackageEmpty", "Пакет изменений пуст", "The change package is empty"),
        ("ApiError.InvalidFileName", "Некорректное имя файла.", "Invalid file name."),
        ("ApiError.NoRightsToDownload", "Нет прав на скачивание документа.",
            "No rights to download the document."),
        ("ApiError.ShortcutTargetCheckFailed",
            "Не удалось проверить целевой документ ярлыка.",
            "Failed to check the shortcut's target document."),
        ("ApiError.ShortcutHasNoDocument",
            "Этот ярлык не содержит скачиваемого документа.",
            "This shortcut does not contain a downloadable document."),
        ("ApiError.ImportModesSupported", "Поддерживаются только режимы file и manual.",
            "Only file and manual modes are supported."),
        ("ApiError.ImportIdTooLong", "ImportId превышает допустимую длину.",
            "ImportId exceeds the allowed length."),
        ("ApiError.ImportNoRows", "Импорт должен содержать хотя бы одну строку.",
            "The import must contain at least one row."),
        ("ApiError.ImportRowIdRequired", "RowId должен быть задан и уникален в пределах импорта.",
            "RowId must be set and unique within the import."),
        ("ApiError.ImportRowNotInSession",
            "Передана строка, отсутствующая в исходной сессии импорта.",
            "A row that is not in the original import session was passed."),
        ("ApiError.ImportRowDuplicated", "Одна исходная строка не может быть передана несколько раз.",
            "One source row cannot be passed more than once."),
        ("ApiError.ImportManualRowConflict",
            "Добавленная вручную строка конфликтует со строкой исходной сессии импорта.",
            "A manually added row conflicts with a row of the original import session."),
        ("ApiError.ImportManualDepartmentMismatch",
            "Подразделение не совпадает с manual-сессией импорта.",
            "The department does not match the manual import session."),
        ("ApiError.ImportUnknownProfileField", "Указано неизвестное поле профиля.",
            "An unknown profile field is specified."),
        ("ApiError.ImportModeMismatch", "Режим не совпадает с сессией импорта.",
            "The mode does not match the import session."),
        ("ApiError.ImportDepartmentMismatch", "Подразделение не совпадает с сессией импорта.",
            "The department does not match the import session."),
        ("ApiError.ImportMappingRequired", "Сопоставление колонок обязательно.",
            "Column mapping is required."),
        ("ApiError.ImportMappingIndexOutOfRange",
            "Индекс сопоставленной колонки вне диапазона.",
            "The mapped column index is out of range."),
        ("ApiError.ImportMappingNotUnique",
            "Колонки и поля профиля должны сопоставляться однозначно.",
            "Columns and profile fields must be mapped one-to-one."),
        ("ApiError.ImportRequiredFieldNotMapped", "Обязательное поле {0} не сопоставлено.",
            "Required field {0} is not mapped."),
        ("ApiError.DepartmentNotSelected", "Не выбрано подразделение.", "No department selected."),
        ("ApiError.DepartmentNotFound", "Подразделение не найдено.", "Department not found."),
        ("ApiError.DepartmentNoAccess", "Нет доступа к подразделению.",
            "No access to the department."),
        ("ApiError.ImportCsvSettingsMismatch",
            "Настройки CSV не совпадают с сессией импорта.",
            "CSV settings do not match the import session."),
        ("ApiError.GroupNameExists",
            "Группа с таким названием уже существует в выбранной организации.",
            "A group with this name already exists in the selected organization."),
        ("ApiError.PermissionRoleNotFound", "PermissionRole не найден.",
            "PermissionRole not found."),
        ("ApiError.DynamicTablesSaveError", "Ошибка при сохранении динамических таблиц",
            "Error saving dynamic tables"),
        ("ApiError.StatusSaveError", "Ошибка при сохранении статуса: {0}",
            "Error saving status: {0}"),
        ("ApiError.ShortLinkNotFound", "Короткая ссылка не найдена", "Short link not found"),
        ("ApiError.ShortLinkCannotChange", "Пользователь не может изменить короткую ссылку",
            "The user cannot change the short link"),
        ("ApiError.GenericContractNoAlias",
            "Публичный generic-контракт не создаёт alias логической внешней ссылки",
            "The public generic contract does not create an alias for a logical external link"),
        ("ApiError.ShortLinkCodeFailed",
            "Не удалось создать уникальный код короткой ссылки",
            "Failed to create a unique short link code"),
        ("ApiError.ShortUrlExistingLinkOnly",
            "Короткий URL поддерживается только для существующей внешней ссылки на документ или каталог",
            "A short URL is supported only for an existing external link to a document or folder"),
        ("ApiError.ShortLinkRouteMisconfigured",
            "Некорректно настроен публичный маршрут коротких ссылок",
            "The public route for short links is misconfigured"),
        ("ApiError.ShortUrlDocumentOrFolderOnly",
            "Короткий URL поддерживается только для внешней ссылки на документ или каталог",
            "A short URL is supported only for an external link to a document or folder"),
        ("ApiError.IcapUnavailable",
            "Ни один из настроенных ICAP-серверов недоступен. Проверьте адреса и порт, либо временно отключите интеграцию DLP.",
            "None of the configured ICAP servers is available. Check the addresses and port, or temporarily disable the DLP integration."),
        ("ApiError.DlpFileNotFound", "Файл {0} не найден для проверки DLP.",
            "File {0} not found for the DLP check."),
        ("ApiError.DlpRequestEmpty", "Запрос на DLP/AV-проверку не может быть пустым.",
            "The DLP/AV check request cannot be empty."),
        ("ApiError.RequestEmpty", "Запрос не может быть пустым.", "The request cannot be empty."),
        ("ApiError.MailApiCheckFailed",
            "Проверка API-интеграции почтового сервера завершилась неожиданной ошибкой. Host:{0};Login:{1}",
            "The mail server API integration check failed with an unexpected error. Host:{0};Login:{1}"),
        ("ApiError.SubjectRequired", "Поле «Тема» обязательно.",
            "The “Subject” field is required."),
        ("ApiError.MailboxesMismatch",
            "Нельзя выполнить операцию с папками разных почтовых ящиков",
            "The operation cannot be performed on folders of different mailboxes"),
        ("ApiError.ItemNotEditable", "Элемент не поддерживает редактирование",
            "The item does not support editing"),
        ("ApiError.FilterFolderOtherMailbox",
            "Целевая папка фильтра относится к другому почтовому ящику",
            "The filter's target folder belongs to another mailbox"),
        ("ApiError.DailySubscriptionDays",
            "Для ежедневной подписки должен быть выбран хотя бы один день недели.",
            "At least one day of the week must be selected for a daily subscription."),
        ("ApiError.WeeklySubscriptionDay",
            "Для еженедельной подписки должен быть выбран ровно один день недели.",
            "Exactly one day of the week must be selected for a weekly subscription."),
        ("ApiError.GroupUsedInQuotas", "Группа используется в квотах и не может быть удалена.",
            "The group is used in quotas and cannot be deleted."),
        ("ApiError.GroupNameTooLong", "Слишком длинное имя группы.",
            "The group name is too long."),
        ("ApiError.MaskContainsPath", "Маска не должна содержать путь или двоеточие.",
            "The mask must not contain a path or a colon."),
        ("ApiError.MaskTooLong", "Слишком длинная маска файла.",
            "The file mask is too long."),
        ("ApiError.FileNotReady",
            "Файл ещё не подготовлен к скачиванию, повторите попытку позже.",
            "The file is not ready for download yet, please try again later."),
        ("ApiError.DlpScanInProgress",
            "Идёт DLP/AV-проверка файла, дождитесь завершения проверки и повторите попытку скачивания.",
            "A DLP/AV check of the file is in progress, wait for it to finish and try downloading again."),
        ("ApiError.DownloadForbiddenByPolicy",
            "Доступ к скачиванию файла запрещён политикой безопасности.",
            "Downloading the file is forbidden by the security policy."),
        ("ApiError.FileNotFoundById", "Файл не найден: {0}", "File not found: {0}"),
        ("ApiError.CollectionExists",
            "Коллекция с наименованием {0} уже существует в организации {1}",
            "A collection named {0} already exists in organization {1}"),
        ("ApiError.SystemRolesCannotBeDeleted", "Системные роли нельзя удалять.",
            "System roles cannot be deleted."),
        ("ApiError.PermissionRoleUsedByLegacy", "PermissionRole используется legacy-ролями.",
            "PermissionRole is used by legacy roles."),
        ("ApiError.RoleNameTooLong", "Слишком длинное имя роли.", "The role name is too long."),
        ("ApiError.UnknownPermission", "Передан неизвестный permission.",
            "An unknown permission was passed."),
        ("ApiError.UnknownModuleAction", "Неизвестное действие {0} для модуля {1}.",
            "Unknown action {0} for module {1}."),
        ("ApiError.CustomerSettingsConcurrency",
            "Настройки организации были изменены параллельным запросом. Получите актуальные настройки и повторите операцию.",
            "The organization settings were changed by a concurrent request. Get the current settings and repeat the operation."),
        ("ApiError.InvalidLoginOrPassword", "Неверный логин или пароль.",
            "Invalid login or password."),
        ("ApiError.InvalidUserNameCharacters",
            "Фамилия, имя и отчество могут содержать только буквы, пробел, дефис и апостроф.",
            "Last name, first name, and middle name may contain only letters, spaces, hyphens, and apostrophes."),
        ("ApiError.AccessDenied", "Доступ запрещён", "Access denied"),
        ("ApiError.EmptyExportUserActionsSettings",
            "Не заданы настройки экспорта действий пользователей.",
            "User action export settings are not specified."),
        ("ApiError.SiemConnectError",
            "Не удалось подключиться к SIEM-серверу. Проверьте адрес, порт и транспорт.",
            "Failed to connect to the SIEM server. Check the host, port and transport."),
        ("ApiError.EmptySiemHost", "Не указан адрес SIEM-сервера.",
            "The SIEM server host is not specified."),
        ("ApiError.EmptySiemPort", "Не указан порт SIEM-сервера.",
            "The SIEM server port is not specified."),
        ("ApiError.InvalidSiemTransport",
            "Недопустимый транспорт SIEM. Допустимые значения: TCP или UDP.",
            "Invalid SIEM transport. Allowed values: TCP or UDP."),
        ("ApiError.PolicyFormatsRequired",
            "Укажите хотя бы один формат файла: расширение или MIME-тип.",
            "Specify at least one file format: an extension or a MIME type.")
    };

    /// <summary>
    /// This field must stay declared after Catalog, because static field initializers run in
    /// textual order. Placed before Catalog, BuildPatterns would read a null array, and
    /// initializing the type would fail with an exception.
    /// </summary>
    private static readonly (string Key, string Ru, string En, Regex Pattern)[] Patterns = BuildPatterns();

    /// <summary>
    /// Returns the message in the requested culture, or the original message when no translation
    /// applies. The settings service is used only after a pattern matches. For example, "Файл не
    /// найден: 42" with an English culture matches ApiError.FileNotFoundById and captures "42". If
    /// the service returns "File not found: {0}", the result is "File not found: 42".
    /// </summary>
    public static string Localize(string message, string culture, IMessageSettingsService messageSettingsService)
    {
        // An empty or whitespace message has nothing to recognize. The catalog's source texts are
        // Russian, so a request in the source culture needs no change. Both cases return before
        // any regex is run.
        if (string.IsNullOrWhiteSpace(message) || IsSourceCulture(culture))
        {
            return message;
        }
        // The scan is linear: each pattern is tried in turn until one matches, so the cost of an
        // unmatched message grows with the size of the catalog.
        foreach ((
            string key,
            string fallbackRu,
            string fallbackEn,
            Regex pattern) in Patterns)
        {
            // Patterns are anchored at both ends, so only a match of the whole message counts. A
            // known text with a prefix or suffix added matches nothing.
            Match match = pattern.Match(message);
            if (!match.Success)
            {
                continue;
            }
            // The key selects the stored text for the culture. Both catalog templates are passed
            // along as fallbacks, and the Russian one is the same text the pattern was built from.
            string template = messageSettingsService.GetLocalized(key, culture, fallbackRu, fallbackEn);
            // Groups.Count includes group 0, which is the whole match, so n placeholders give n+1
            // groups and n arguments. ServerSaveError, for example, has two placeholders, three
            // groups and two arguments (the id and the domains).
            var patternArguments = new object[match.Groups.Count - 1];
            for (var index = 1; index < match.Groups.Count; index++)
            {
                // Group i becomes argument i-1. Argument 0 is therefore the first placeholder as
                // it appears in the Russian template, whatever number that placeholder carries.
                patternArguments[index - 1] = match.Groups[index].Value;
            }
            // A template without placeholders is returned as is, so braces in such text are never
            // parsed as format items. Otherwise the localized template may refer only to indices
            // below the argument count, or string.Format throws FormatException. InvariantCulture
            // keeps the formatting independent of the server's current culture.
            return patternArguments.Length == 0
                ? template
                : string.Format(CultureInfo.InvariantCulture, template, patternArguments);
        }
        // No entry matched, for instance because the message was built from text that is not in
        // the catalog, so it is returned in its original language.
        return message;
    }

    private static bool IsSourceCulture(string culture)
    {
        // The comparison is ordinal and made after NormalizeCulture, so the culture must normalize
        // to exactly CultureConst.Ru. Any other value, including one that is not recognized, goes
        // through pattern matching.
        return string.Equals(culture.NormalizeCulture(), CultureConst.Ru, StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds one regex per catalog entry at the same index as in Catalog, so matching priority
    /// follows catalog order. The cost is paid once, when the type is initialized.
    /// </summary>
    private static (string Key, string Ru, string En, Regex Pattern)[] BuildPatterns()
    {
        var result = new (string, string, string, Regex)[Catalog.Length];
        for (var index = 0; index < Catalog.Length; index++)
        {
            (string key, string ruTemplate, string enTemplate) = Catalog[index];
            // Regex.Escape escapes spaces, dots, brackets and '{', but leaves '}' as is, so each
            // placeholder {n} becomes \{n}. The replacement pattern matches exactly that form and
            // swaps it for a lazy group. For example, "Файл не найден: {0}" becomes "Файл\ не\
            // найден:\ (.*?)". Because of the anchors, the last group still reaches the end of the
            // message, while an earlier group stops at the first place where the literal text
            // after it matches. With "Id:5;Domains:a;Domains:b", group 1 is "5" and group 2 is
            // "a;Domains:b".
            string pattern = Regex.Replace(Regex.Escape(ruTemplate), @"\\{\d+}", "(.*?)");
            // The anchors force a match of the whole message. Singleline lets '.' inside the
            // groups cross line breaks, so argument values that span several lines are still
            // captured. IgnoreCase is not set, so matching is case-sensitive. CultureInvariant
            // keeps matching independent of the thread culture.
            result[index] = (key, ruTemplate, enTemplate, new Regex(
                "^" + pattern + "$",
                RegexOptions.Singleline | RegexOptions.CultureInvariant));
        }
        return result;
    }
}

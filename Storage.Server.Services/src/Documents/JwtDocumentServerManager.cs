/*
 * Builds the configuration object that an ONLYOFFICE Document Server editor is opened with, signs
 * it as an HS256 JWT using a shared secret from message settings, and verifies tokens the server
 * sends back. The constructor reads the secret and the base URLs once, and every later call uses
 * those values. Both GetPayload overloads derive the file extension, editor document type, mode,
 * permissions, user and locale fields from a document link, then hand the finished dictionary to
 * Encode. The request-based overload also builds permissions through GetPermission, adds document
 * info with an upload time shifted to the user's time zone, and stores the JWT and payload in the
 * LinkDataModel; the other overload builds a smaller configuration with fixed permissions.
 * Extension checks use case-insensitive hash sets to pick the editor type and plain lists for the
 * edit, form and conversion checks.
 */
#region

using JWT;
using JWT.Algorithms;
using JWT.Builder;
using JWT.Serializers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


#endregion

namespace Storage.Server.Services.Documents
{
    /// <summary>
    /// Менеджер токенов для OnlyOffice документ сервера
    /// </summary>
    public sealed class JwtDocumentServerManager : IJwtManager
    {
        /// <summary>
        /// Settings source read in the constructor and again in GetPayload for culture-specific
        /// logo URLs, so it is kept for the instance's lifetime.
        /// </summary>
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Used only by FormatUploaded to look up a user's time zone.
        /// </summary>
        private readonly IUserSettingsService _userSettingsService;
        /// <summary>
        /// True only when a non-empty secret was configured; Decode returns an empty string while
        /// it is false, but Encode does not consult it.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        /// Base address for the callback URL that the document server calls; it falls back to the
        /// site URL when no internal API URL is configured.
        /// </summary>
        private readonly string _serverApi;
        /// <summary>
        /// Public base address for the back, save-as, share, download, avatar and logo links.
        /// </summary>
        private readonly string _siteUrl;
        /// <summary>
        /// HMAC key used both to sign outgoing payloads and to verify incoming tokens, so tokens
        /// from the document server pass only if it signs with the same value.
        /// </summary>
        private readonly string _secret;

        /// <summary>
        /// Word-документы и сопоставимые
        /// </summary>
        private const string WordDocumentType = "word";

        /// <summary>
        /// Таблицы
        /// </summary>
        private const string CellDocumentType = "cell";

        /// <summary>
        /// Презентации
        /// </summary>
        private const string SlideDocumentType = "slide";

        /// <summary>
        /// Текстовые документы
        /// </summary>
        private const string TextDocumentType = "text";

      /// <summary>
      /// All settings are read here once, so later changes to them are not seen by this instance; a
      /// null argument throws before any field is assigned.
      /// </summary>
      public JwtDocumentServerManager(IMessageSettingsService messageSettingsService, IUserSettingsService userSettingsService)
        {
            ArgumentNullException.ThrowIfNull(messageSettingsService);
            ArgumentNullException.ThrowIfNull(userSettingsService);

            _messageSettingsService = messageSettingsService;
            _userSettingsService = userSettingsService;

            _secret = messageSettingsService.GetDefault("files.docservice.secret", string.Empty);
            _enabled = !string.IsNullOrEmpty(_secret);

            // В API публичный URL часто указывают как внешний SiteUrl; если в настройках нет внутреннего API — берём SiteUrl.
            _serverApi = _messageSettingsService.GetDefault(MessageKeys.ApiUrlInternal, string.Empty);
            _siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            // The whitespace check means a blank or whitespace-only internal URL also falls back
            // to the site URL.
            if (string.IsNullOrWhiteSpace(_serverApi))
                _serverApi = _siteUrl;
        }

        public string Encode(IDictionary<string, object> payload)
        {
            // Signs with HMAC-SHA256, serializes nested dictionaries with Json.NET and
            // base64url-encodes the parts; the dictionary is read as it is at call time, so keys
            // added afterwards are not in the token.
            return new JwtEncoder(new HMACSHA256Algorithm(), new JsonNetSerializer(), new JwtBase64UrlEncoder()).Encode(payload, _secret);
        }

        /// <summary>
        /// Разбор JWT от ONLYOFFICE Document Server.
        /// </summary>
        public string Decode(string token)
        {
            // Returns an empty string, not an exception, when tokens are disabled or none was
            // given, so callers must treat "" as having no payload.
            if (!_enabled || string.IsNullOrEmpty(token))
            {
                return "";
            }

            // Signature verification is mandatory, so a token signed with a different key makes
            // the library throw instead of returning. The result is the payload's raw JSON text,
            // not a parsed object.
            var json = JwtBuilder.Create()
                .WithAlgorithm(new HMACSHA256Algorithm())
                .WithSecret(_secret)
                .MustVerifySignature()
                .Decode(token);

            return json;
        }

        /// <summary>
        /// Тип редактора для формата файла.
        /// </summary>
        private static string GetDocumentType(string fileName, string mimeType)
        {
            // The MIME-derived extension is tried first, so when both sources give a known
            // extension, the MIME type decides the editor.
            var byMime = GetDocumentTypeByExtension(FileMimeType.GetExtensionSafe(mimeType));
            if (byMime is not null)
                return byMime;

            // The name-based extension is used only when the MIME type yields no listed extension.
            var byName = GetDocumentTypeByExtension(FileMimeType.ToLowerInvariantLocal(Path.GetExtension(fileName)));
            if (byName is not null)
                return byName;

            // Fallback when neither extension is listed: "application/oleobject" (in any letter
            // case) opens in the spreadsheet editor and everything else in the word editor, so
            // this method never returns null.
            return string.Equals(mimeType, "application/oleobject", StringComparison.OrdinalIgnoreCase) ? CellDocumentType : WordDocumentType;
        }

        /// <summary>
        /// These sets compare case-insensitively. As listed they share no entry, so each extension
        /// maps to exactly one editor type whatever the order of checks.
        /// </summary>
        private static readonly HashSet<string> TextExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt"
        };

        private static readonly HashSet<string> WordExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".doc", ".docm", ".docx", ".docxf", ".dot", ".dotm", ".dotx", ".epub", ".fb2", ".fodt",
            ".htm", ".html", ".mht", ".mhtml", ".odt", ".oform", ".ott", ".pdf", ".rtf", ".stw", ".sxw", ".wps", ".wpt", ".xps", ".oxps", ".djvu"
        };

        private static readonly HashSet<string> CellExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".csv", ".et", ".ett", ".fods", ".ods", ".ots", ".sxc", ".xls", ".xlsb", ".xlsm", ".xlsx", ".xlt", ".xltm", ".xltx", ".xml"
        };

        private static readonly HashSet<string> SlideExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".dps", ".dpt", ".fodp", ".odp", ".otp", ".pot", ".potm", ".potx", ".pps", ".ppsm", ".ppsx", ".ppt",
            ".pptm", ".pptx", ".sxi"
        };

        /// <summary>
        /// Returns null rather than a default for an empty or unlisted extension, so
        /// GetDocumentType can move on to the next source. Entries include the leading dot, so
        /// "docx" without a dot matches nothing.
        /// </summary>
        private static string? GetDocumentTypeByExtension(string? ext)
        {
            if (string.IsNullOrEmpty(ext))
                return null;

            if (TextExts.Contains(ext))
                return TextDocumentType;
            if (CellExts.Contains(ext))
                return CellDocumentType;
            if (SlideExts.Contains(ext))
                return SlideDocumentType;
            if (WordExts.Contains(ext))
                return WordDocumentType;

            return null;
        }

        /// <summary>
        /// Builds the full editor configuration for one document link. Only the request itself is
        /// null-checked: Document, Link and DataModel are dereferenced directly, while User may be
        /// null.
        /// </summary>
        public Tuple<string, object> GetPayload(GetPayloadRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var document = request.Document;
            var user = request.User;
            var link = request.Link;
            var dataModel = request.DataModel;


            // User-facing links use the site URL, but the callback uses the API base, so the
            // server-to-server call can go to an internal address.
            var backUrl = string.Concat(_siteUrl, $"/docs/{document.DirectoryId}");
            var callbackUrl = string.Concat(_serverApi, "/api/v1/Documents/UploadCallback");
            // The first piece is a plain string, not an interpolated one, so {title} and {fileuri}
            // stay in the URL as literal text; with DirectoryId 5 and Id 9 the URL ends in
            // "&directoryId=5&id=9".
            var saveAsUrl = string.Concat(_siteUrl, "/SaveAsUrl.html?name={title}&url={fileuri}&directoryId=", $"{document.DirectoryId}&id={document.Id}");
            var docUrl = string.Concat(_siteUrl, $"/doc.html?id={document.Id}");
            var downloadUrl = string.Concat(_siteUrl, $"/api/v1/Documents/Download?id={document.Id}");
            var fileName = document.Name;
            var key = link.VersionUid;
            var ext = string.Empty;
            // The extension comes from the MIME type first and from the file name when that yields
            // nothing. It keeps its leading dot for the list lookups and is trimmed only for
            // fileType, so ".docx" becomes "docx".
            if (!string.IsNullOrWhiteSpace(document.MimeType))
            {
                ext = document.MimeType.GetExtensionSafe();
            }
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = Path.GetExtension(fileName).ToLowerInvariantLocal();
            }
            var mode = "view";

            // Edit mode needs at least one of the listed flags and no ViewApplySignOnly flag; for
            // example, Review|ViewApplySignOnly stays in "view" mode.
            if ((!link.AccessType.HasFlag(AccessType.ViewApplySignOnly))
                && (link.AccessType.HasFlag(AccessType.Write)
                    || link.AccessType.HasFlag(AccessType.Modify)
                    || link.AccessType.HasFlag(AccessType.RealReview)
                    || link.AccessType.HasFlag(AccessType.Review)
                    || link.AccessType.HasFlag(AccessType.RealWrite)
                    || link.AccessType.HasFlag(AccessType.Full)
                    ))
            {
                mode = "edit";
            }

            var customizationMode = "edit";

            // EditedExts is a List, so this lookup is case-sensitive, unlike the hash sets used
            // for the document type.
            var docIsEdited = EditedExts.Contains(ext);

            // The enum name is lowercased, so EditorType.Desktop gives "desktop"; the same enum
            // value later decides whether events and size are added.
            var type = request.EditorType.ToString().ToLowerInvariant();

            // Because && binds tighter than ||, this reads: (not an edited format and mode "edit")
            // or mode already "fillForms", and also a form extension. So ".oform" switches to
            // "fillForms", while ".docx" is in EditedExts and stays "edit".
            if ((!docIsEdited && customizationMode.Equals("edit") || customizationMode.Equals("fillForms"))
                && FillFormsExts.Contains(ext))
            {
                customizationMode = "fillForms";
            }

            var forcesave = customizationMode.Equals("fillForms")
                ? false
                : false;

            // Определяем тип документа (text/cell/slide) для использования соответствующего редактора
            var documentType = GetDocumentType(document.Name, document.MimeType);

            bool? isFavorite = document.Favorite.HasValue;
            var macros = false;

            // GetPermission returns a new dictionary on each call, so the changes below affect
            // only this payload.
            var permissions = GetPermission(link);
            if (request.CanProtect.HasValue)
            {
                // Protect is granted only when it is requested and GetPermission granted edit. A
                // Write-only link with CanProtect true gets protect false because that branch sets
                // edit to false. A null CanProtect adds no protect key.
                permissions["protect"] = request.CanProtect.Value && permissions.TryGetValue("edit", out var canEdit)
                    && canEdit is true;
            }

            // These repeat overrides that GetPermission already applies for the same flags, so the
            // resulting copy and print values are unchanged.
            if (link.AccessType.HasFlag(AccessType.PreventApplyingSignature))
            {
                permissions["copy"] = false;
            }
            if (link.AccessType.HasFlag(AccessType.PreventChangingChart))
            {
                permissions["print"] = false;
            }

            // https://api.onlyoffice.com/editors/config/user
            var userDisplayName = "Аноним";
            if (string.IsNullOrEmpty(userDisplayName))
            {
                userDisplayName = user?.Login;
            }

            // The pattern binds contact only when a user with a contact exists; a null first name
            // or surname joins as empty, which leaves a stray space.
            if (user?.Contact is var contact and not null)
            {
                userDisplayName = contact.FirstName + " " + contact.Surname;
            }

            var avatarUserUrl = string.Empty;
            // The avatar is set only for a known user who has a photo; otherwise image is sent as
            // an empty string, not left out.
            if (user is not null)
            {
                // https://api.onlyoffice.com/editors/config/editor/user#image
                if (user.PhotoId != null)
                {
                    avatarUserUrl = UrlsHelper.GetAvatarUrl(user.Id, _siteUrl, user.ApiContext?.Token);
                }
            }

            // A missing user or culture sends null into GetCulture; the resolved code is then used
            // for lang, location, region and the logo lookups.
            var culture = GetCulture(request.User?.Culture);
            var documentInfo = GetDocumentInfo(request, isFavorite, culture);
            var customization = new Dictionary<string, object>
            {
                {"macros", macros},
                {"forcesave", forcesave},
                {
                    "goback", new Dictionary<string, object>
                    {
                        {"url", backUrl},
                        {"blank", true},
                        {"requestClose", true}
                    }
                }
            };

            // Logo settings are looked up per culture, and the null default means a missing
            // setting yields null.
            var logoImage = _messageSettingsService.GetDefault(MessageKeys.EditorLogoUrl, null, culture);
            // Светлая/тёмная тема редактора при наличии;
            var logoImageDark = _messageSettingsService.GetDefault(MessageKeys.EditorDarkLogoUrl, null, culture);
            var logoImageLight = _messageSettingsService.GetDefault(MessageKeys.EditorLightLogoUrl, null, culture);

            Dictionary<string, object>? logo = null;
            // The logo block is added only when the main image is set; the dark and light images
            // may still be null and are then serialized as null values.
            if (!string.IsNullOrWhiteSpace(logoImage))
            {

                logo = new Dictionary<string, object>
                {
                    {"image", logoImage},
                    {"imageDark", logoImageDark},
                    {"imageLight", logoImageLight},
                    {"url", _siteUrl ?? string.Empty},
                    {"visible", true}
                };
                customization.Add("logo", logo);
            }

            // This dictionary is the editor configuration; the same object is signed, given the
            // token field and stored in the data model.
            var token = new Dictionary<string, object>
            {
                {"type", type},
                {"lang", culture},
                {"location", culture},
                {"region", GetRegion(culture)},
                {"documentType", documentType},
                {
                    "document", new Dictionary<string, object>
                    {
                        {"title", fileName},
                        {"url", dataModel.InternalUrl},
                        {"fileType", ext.Trim('.')},
                        {"key", key},
                        {"info", documentInfo},
                        {"permissions", permissions}
                    }
                },
                {
                    "editorConfig", new Dictionary<string, object>
                    {
                        {"directUrl", downloadUrl},
                        {"mode", mode},
                        {"lang", culture},
                        {"saveAsUrl", saveAsUrl},
                        {"callbackUrl", callbackUrl},
                        {
                            "user", new Dictionary<string, object>
                            {
                                {"id", dataModel.UserId},
                                {"name", userDisplayName},
                                {"group", ""},
                                {"image", avatarUserUrl}
                            }
                        },
                        {
                            "embedded", new Dictionary<string, object>
                            {
                                {"saveUrl", downloadUrl},
                                {"shareUrl", docUrl},
                                {"toolbarDocked", "top"}
                            }
                        },
                        {"customization", customization}
                    }
                },
            };
            
            // Для десктопного клиента добавляем обработчики событий и размеры контейнера.
            if (request.EditorType == EditorType.Desktop)
            {
                // Events are added as a string of JavaScript object-literal text, so they are
                // signed and serialized as a string, not as a JSON object. Events and the 100%
                // size are added only for the desktop editor type.
                token.Add("events", """
                    { 
                        onError: (err) => {
                          console.log(err);
                        },
                        onDocumentReady: (obj) => {
                          //debugger;
                        },
                        onRequestUsers: onRequestUsers
                    }
                    """
                );
                token.Add("height", "100%");
                token.Add("width", "100%");
            }

            // Encoding happens before the token key is added, so the signed payload does not
            // contain itself. The data model holds the same dictionary instance that is returned,
            // so later changes to one show in the other.
            var encodeToken = Encode(token);
            dataModel.Jwt = encodeToken;
            token["token"] = encodeToken;
            dataModel.Payload = token;
            return Tuple.Create(encodeToken, (object)token);
        }

        /// <summary>
        /// Формирует информацию о документе для отображения в ONLYOFFICE редакторе
        /// </summary>
        /// <param name="request">Запрос с данными документа</param>
        /// <param name="favorite">Флаг избранного</param>
        /// <param name="culture">Культура пользователя</param>
        /// <returns>Словарь с информацией о документе</returns>
        private Dictionary<string, object> GetDocumentInfo(GetPayloadRequest request, bool? favorite, string? culture)
        {
            // Favorite is always present; the folder, owner and date entries are added only when
            // their data exists.
            var documentInfo = new Dictionary<string, object> { { "favorite", favorite } };

            if (request.Directory is not null)
            {
                documentInfo.Add("folder", request.Directory.Name ?? string.Empty);
            }

            var ownerFullName = request.Owner?.Contact?.FullName?.Trim();

            // The owner is shown only when OwnerId is positive and the trimmed contact name is not
            // blank; a missing owner or contact gives a null name and omits the entry.
            if (request.Document.OwnerId is > 0 && !string.IsNullOrWhiteSpace(ownerFullName))
            {
                documentInfo.Add("owner", ownerFullName);
            }

            if (request.Document.Date is not null)
            {
                // "uploaded" is shifted to the user's time zone and culture, while "created" is
                // the stored date unshifted, formatted by ToShortDateString in the current thread
                // culture.
                var dateUploaded = FormatUploaded(request.Document.Date.Value, request.User, culture);
                documentInfo.Add("uploaded", dateUploaded);
                documentInfo.Add("created", request.Document.Date.Value.ToShortDateString());
            }

            return documentInfo;
        }

        /// <summary>
        /// Форматирует дату загрузки файла в формат для отображения пользователю
        /// </summary>
        /// <param name="uploaded">Дата загрузки (UTC)</param>
        /// <param name="user">Пользователь с настройками часового пояса</param>
        /// <param name="culture">Культура для форматирования даты</param>
        /// <returns>Отформатированная строка с датой</returns>
        private string FormatUploaded(DateTime uploaded, Storage.Server.Contracts.Models.User? user, string? culture)
        {
            // Without a user there is no time zone, so the offset is 0 and no summer hour is
            // added; the time stays as stored.
            var timeZone = user is not null ? _userSettingsService.GetTimeZone(user) : null;
            var uploadDate = uploaded.AddMinutes(timeZone?.UtcOffsetMinutes ?? 0);

            // The summer check is made on the already shifted value. For example, 10:00 with a
            // 180-minute offset becomes 13:00, and 14:00 when the summer hour applies.
            if (timeZone?.HasSummerOffset is true && uploadDate.IsSummerTime())
            {
                uploadDate = uploadDate.AddMinutes(60);
            }

            // "g" is the general short date plus short time pattern of the culture that
            // TryGetUserCultureInfo resolves.
            var dateUploaded = uploadDate.ToString("g", culture.TryGetUserCultureInfo());
            return dateUploaded;
        }

        /// <summary>
        /// Извлекает регион из культурного кода пользователя
        /// </summary>
        /// <param name="culture">Код культуры (например, "ru-RU", "en-US")</param>
        /// <returns>Код региона или дефолтный регион, если культура некорректна</returns>
        private static string GetRegion(string? culture)
        {
            // Используем культуру пользователя только если она корректна; иначе Name = "" даёт невалидный region
            var region = culture.TryGetUserCultureInfo().Name;
            return !string.IsNullOrEmpty(region) ? region : CultureConst.DefaultCulture;
        }

        /// <summary>
        /// Формирует словарь разрешений для документа на основе уровня доступа к ссылке.
        /// Разрешения определяют, какие действия может выполнять пользователь в редакторе.
        /// </summary>
        /// <param name="link">Ссылка на документ с указанием уровня доступа (AccessType)</param>
        /// <returns>
        /// Словарь с флагами разрешений:
        /// - chat: возможность общаться в чате документа
        /// - comment: возможность добавлять комментарии
        /// - edit: возможность редактировать документ
        /// - review: возможность предлагать изменения (режим отслеживания изменений)
        /// </returns>
        private static Dictionary<string, object> GetPermission(LinkItem link)
        {
            Dictionary<string, object> permissions;

            // The first matching branch wins. ViewApplySignOnly beats every other flag, and
            // Modify, Reviewer, RealReview, RealWrite and Full (the owner's right) are checked
            // before Write. Write|Modify therefore gets full edit rights. The branches return different key sets, and some
            // have no "review" key at all.
            if (link.AccessType.HasFlag(AccessType.ViewApplySignOnly))
            {
                permissions = new()
                {
                    {"chat", false},
                    {"comment", false},
                    {"edit", false},
                    {"review", false},
                    {"fillForms", false},
                    {"print", false},
                    {"download", false},
                    {"rename", false},
                    {"copy", false}
                };
            }
            else if (link.AccessType.HasFlag(AccessType.Modify)
                || link.AccessType.HasFlag(AccessType.Reviewer)
                || link.AccessType.HasFlag(AccessType.RealReview)
                || link.AccessType.HasFlag(AccessType.RealWrite)
                || link.AccessType.HasFlag(AccessType.Full))
            {
                permissions = new()
                {
                    {"chat", true},
                    {"comment", true},
                    {"edit", true},
                    {"review", true}
                };
            }
            else if (link.AccessType.HasFlag(AccessType.Write))
            {
                permissions = new()
                {
                    {"chat", true},
                    {"comment", true},
                    {"edit", false}
                };
            }
            else if (link.AccessType.HasFlag(AccessType.Review))
            {
                permissions = new()
                {
                    {"chat", true},
                    {"comment", true},
                    {"edit", false},
                    {"review", true}
                };
            }
            else if (link.AccessType == AccessType.ReadOnly)
            {
                permissions = new()
                {
                    {"chat", true},
                    {"comment", false},
                    {"edit", false},
                    {"review", false}
                };
            }
            else
            {
                // Every value not matched above, including none of the tested flags, gets chat
                // only.
                permissions = new()
                {
                    {"chat", true},
                    {"comment", false},
                    {"edit", false}
                };
            }

            // These run after every branch, including ViewApplySignOnly, and they only ever set
            // keys to false, adding the key if the branch lacked it.
            if (link.AccessType.HasFlag(AccessType.PreventChangingChart))
            {
                permissions["print"] = false;
            }
            if (link.AccessType.HasFlag(AccessType.PreventApplyingSignature))
            {
                permissions["copy"] = false;
            }
            if (link.AccessType.HasFlag(AccessType.PreventSaving))
            {
                permissions["download"] = false;
            }

            return permissions;
        }

        /// <summary>
        /// A smaller configuration: always the desktop type, fixed chat-only permissions, no token
        /// field, and nothing written back to the data model. Only link and dataModel are
        /// null-checked; user may be null.
        /// </summary>
        public Tuple<string, object> GetPayload(string fileName, string mimeType, LinkItem link, Storage.Server.Contracts.Models.User user, LinkDataModel dataModel)
        {
            ArgumentNullException.ThrowIfNull(link);
            ArgumentNullException.ThrowIfNull(dataModel);

            var callbackUrl = string.Concat(_serverApi, "/api/v1/Documents/UploadCallback");
            var key = link.VersionUid;
            var ext = string.Empty;
            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                ext = mimeType.GetExtensionSafe();
            }
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = Path.GetExtension(fileName).ToLowerInvariantLocal();
            }

            var mode = "view";
            // This matches the whole value exactly, so a combined value such as Write|Modify, or
            // Full, stays in "view" mode.
            if (link.AccessType is AccessType.Write or AccessType.RealReview or AccessType.Modify or AccessType.RealWrite)
            {
                mode = "edit";
            }

            const string type = "desktop";
            // Any extension not in ConvertExts, including ".docx" itself, is reported as docx, so
            // fileType ends up "docx".
            if (!ConvertExts.Contains(ext))
            {
                ext = ".docx";
            }

            // Определяем тип документа (text/cell/slide) для использования соответствующего редактора
            var documentType = GetDocumentType(fileName, string.Empty);

            const bool chat = true;
            const bool comment = false;
            const bool edit = false;

            // https://api.onlyoffice.com/editors/config/document/permissions
            var permissions = new Dictionary<string, object> 
            { { "chat", chat }, { "comment", comment }, { "edit", edit } };

            // The name falls back from the contact's full name to the login, and becomes
            // "Anonymous" only when there is no user at all.
            string userDisplayName = user?.Contact?.GetFullName();
            if (string.IsNullOrEmpty(userDisplayName))
            {
                userDisplayName = user?.Login;
            }

            if (user is null)
            {
                userDisplayName = "Anonymous";
            }

            var culture = GetCulture(user?.Culture);
            var token = new Dictionary<string, object>
            {
                {"type", type},
                {"documentType", documentType},
                {"lang", culture },
                {"location", culture },
                {"region", GetRegion(culture) },
                {
                    "document", new Dictionary<string, object>
                    {
                        {"title", fileName},
                        {"url", dataModel.InternalUrl},
                        {"fileType", ext.Trim('.')},
                        {"key", key},
                        {
                            "info", new Dictionary<string, object>
                            {
                                {"owner", "Me"},
                                {"uploaded", DateTime.Now.ToShortDateString()},
                            }
                        },
                        {"permissions", permissions}
                    }
                },
                {
                    "editorConfig", new Dictionary<string, object>
                    {
                        {"mode", mode},
                        {"lang", culture},
                        {"location", culture },
                        {"region", GetRegion(culture) },
                        {"callbackUrl", callbackUrl},
                        {
                            "user", new Dictionary<string, object>
                            {
                                {"id", dataModel.UserId},
                                {"name", userDisplayName},
                                {"group", ""}
                            }
                        }
                    }
                }
            };
            var encodeToken = Encode(token);
            return Tuple.Create(encodeToken, (object)token);

        }

        /// <summary>
        /// Определяет код культуры в формате ONLYOFFICE
        /// </summary>
        /// <param name="userCulture">Код культуры</param>
        /// <returns>Код культуры для ONLYOFFICE</returns>
        private static string GetCulture(string? userCulture)
        {
            // After normalization, a value equal to CultureConst.Th is replaced by
            // CultureConst.En; every other value passes through unchanged.
            string? culture = userCulture.NormalizeCulture();
            if (culture == CultureConst.Th)
            {
                culture = CultureConst.En;
            }
            return culture;
        }

        /// <summary>
        /// Список форматов, поддерживающих заполнение форм в ONLYOFFICE
        /// </summary>
        private static List<string> FillFormsExts => ".oform|.docx".Split('|', ',').ToList();
        /// <summary>
        /// Список форматов, которые могут быть отредактированы в ONLYOFFICE
        /// </summary>
        public static List<string> EditedExts => ".docx|.xlsx|.csv|.pptx|.txt|.docxf".Split('|', ',').ToList();
        /// <summary>
        /// Список форматов, которые могут быть сконвертированы в ONLYOFFICE
        /// </summary>
        public static List<string> ConvertExts => ".pdf|.docm|.dotx|.dotm|.dot|.doc|.odt|.fodt|.ott|.xlsm|.xlsb|.xltx|.xltm|.xlt|.xls|.ods|.fods|.ots|.pptm|.ppt|.ppsx|.ppsm|.pps|.potx|.potm|.pot|.odp|.fodp|.otp|.rtf|.mht|.html|.htm|.xml|.epub|.fb2".Split('|', ',').ToList();
    }
}

/*
 * Builds and signs the settings a document editor server receives to open a file, and checks
 * tokens that come back signed with the same secret. The constructor reads the signing secret and
 * base URLs from message settings once. GetPayload then merges the request's document, link, user
 * and data model into a nested dictionary of document, permission and editor settings, signs it
 * with Encode (HMAC-SHA256), and writes both the token and the dictionary back onto the data
 * model. Static helpers map a file name or MIME type to an editor document type and link access
 * flags to permission sets; FormatUploaded shifts dates into the user's time zone. An obsolete
 * overload builds a smaller, mostly fixed configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
using Storage.Server.Contracts.Me.Results;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Storage;

namespace Storage.Server.Services.Documents;

/// <summary>
/// Holds no per-request state, so after construction one instance can serve many payload builds.
/// </summary>
public sealed class JwtDocumentServerManager : IJwtManager
{
    #region Construct

    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserSettingsService _userSettingsService;
    /// <summary>
    /// True only when a secret was configured; Decode checks it, but Encode does not.
    /// </summary>
    private readonly bool _enabled;

    private readonly string _serverApi;
    private readonly string _siteUrl;
    private readonly string _secret;

    public JwtDocumentServerManager(
        IMessageSettingsService messageSettingsService,
        IUserSettingsService userSettingsService)
    {
        ArgumentNullException.ThrowIfNull(messageSettingsService);
        ArgumentNullException.ThrowIfNull(userSettingsService);

        _messageSettingsService = messageSettingsService;
        _userSettingsService = userSettingsService;
        // The secret and URLs are read once here, so later changes to these settings reach only
        // new instances.
        _secret = messageSettingsService.GetDefault("files.docservice.secret", string.Empty);
        _enabled = !string.IsNullOrEmpty(_secret);
        _serverApi = _messageSettingsService.GetDefault(MessageKeys.ApiUrlInternal, string.Empty);
        _siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

        // When the internal API URL is blank or whitespace, callbacks fall back to the public site
        // URL.
        if (string.IsNullOrWhiteSpace(_serverApi))
        {
            _serverApi = _siteUrl;
        }
    }

    #endregion


    /// <summary>
    /// Builds a new encoder on each call and signs the given dictionary with the configured secret.
    /// </summary>
    public string Encode(IDictionary<string, object> payload) =>
        new JwtEncoder(
                new HMACSHA256Algorithm(),
                new JsonNetSerializer(),
                new JwtBase64UrlEncoder())
            .Encode(payload, _secret);

    /// <summary>
    /// Returns "" when no secret is set or the token is empty; otherwise returns the decoded
    /// payload JSON, and signature verification makes the library reject tokens not signed with
    /// this secret.
    /// </summary>
    public string Decode(string token)
    {
        if (!_enabled ||
            string.IsNullOrEmpty(token))
        {
            return "";
        }

        return JwtBuilder.Create()
            .WithAlgorithm(new HMACSHA256Algorithm())
            .WithSecret(_secret)
            .MustVerifySignature()
            .Decode(token);
    }

    /// <summary>
    /// Resolves the editor's document family from the extension first and the MIME type second. For
    /// example, "data.xlsx" with MIME "application/pdf" gives "cell", because the extension match
    /// returns before the MIME type is checked.
    /// </summary>
    private static string GetDocumentType(string fileName, string mimeType)
    {
        // 1) Намерение по расширению — приоритет
        var ext = Path.GetExtension(fileName).ToLowerInvariantLocal();

        switch (ext)
        {
            case ".docx":
            case ".pdf":
            case ".odt":
            case ".doc":
            case ".rtf":
                return "word";
            case ".xltx":
            case ".xlsx":
            case ".ods":
            case ".csv":
            case ".xml":
            case ".xls":
                return "cell";
            case ".pptx":
            case ".odp":
            case ".ppt":
                return "slide";
            case ".txt":
                return "text";
        }

        // Consulted only when the extension is missing or unlisted, e.g. a name with no extension
        // and MIME "text/csv" gives "cell".
        switch (mimeType)
        {
            case "application/vnd.openxmlformats-officedocument.wordprocessingml.document":
            case "application/pdf":
            case "application/rtf":
            case "application/msword":
            case "application/vnd.oasis.opendocument.text":
                return "word";
            case "text/csv":
            case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
            case "application/vnd.ms-excel":
            case "application/oleobject":
            case "application/vnd.openxmlformats-officedocument.spreadsheetml.template":
                return "cell";
            case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
            case "application/vnd.ms-powerpoint":
            case "application/vnd.oasis.opendocument.presentation":
                return "slide";
            case "text/plain":
                return "text";
        }


        // Neither the extension nor the MIME type matched, so the file is treated as a text
        // document.
        return "word";
    }

    /// <summary>
    /// Throws when request is null; document, link and data model are dereferenced without checks
    /// and must be set, while the user may be null. Besides returning the token and config, it
    /// stores both on the data model.
    /// </summary>
    public Tuple<string, object> GetPayload(GetPayloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var document = request.Document;
        var user = request.User;
        var link = request.Link;
        var dataModel = request.DataModel;

        // All browser-facing URLs use the site URL; only the callback uses the internal API URL.
        // Doubled braces keep literal {title} and {fileuri} placeholders in saveAsUrl, e.g.
        // DirectoryId 5 gives ".../docs/5" as the back URL.
        var backUrl = _siteUrl + $"/docs/{document.DirectoryId}";
        var callbackUrl = _serverApi + "/api/v1/Documents/UploadCallback";
        var saveAsUrl = _siteUrl + $"/SaveAsUrl.html?name={{title}}&url={{fileuri}}&directoryId={document.DirectoryId}&id={document.Id}";
        var redirectionUrl = _siteUrl + $"/doc.html?id={document.Id}";

        var url = _siteUrl + $"/api/v1/Documents/Download?id={document.Id}";

        var filename = document.Name;

        // The link's version id becomes the document key in the signed config.
        var key = link.VersionUid;

        // add mime type to extension get 
        var fileExt = string.Empty;
        // Here the MIME type wins over the file name, the reverse of the priority used by
        // GetDocumentType.
        if (!string.IsNullOrWhiteSpace(document.MimeType))
        {
            fileExt = document.MimeType.GetExtensionSafe();
        }

        if (string.IsNullOrWhiteSpace(fileExt))
        {
            fileExt = Path.GetExtension(filename).ToLowerInvariantLocal();
        }

        // A Read flag forces "view" even when combined with edit flags: Read|Edit gives "view",
        // Edit alone gives "edit".
        var mode = "view";
        if (!link.AccessType.HasFlag(AccessType.Read))
        {
            if (link.AccessType.HasFlag(AccessType.EditComment) ||
                link.AccessType.HasFlag(AccessType.FormFill) ||
                link.AccessType.HasFlag(AccessType.CommentCreate) ||
                link.AccessType.HasFlag(AccessType.Edit) ||
                link.AccessType.HasFlag(AccessType.UpdateNotAllowed))
            {
                mode = "edit";
            }
        }

        // Режим редактирования
        var editMode = "edit";
        // editMode becomes "fillForms" only for extensions outside EditedExts but inside
        // FillFormsExts; since ".docx" is in both, only ".oform" switches, e.g. ".oform" gives
        // "fillForms" and ".docx" stays "edit".
        var isEditable = EditedExts.Contains(fileExt);
        // The enum name lowercased, e.g. Desktop becomes "desktop".
        var editorType = request.EditorType.ToString().ToLowerInvariant();

        if ((!isEditable && editMode.Equals("edit")) ||
            editMode.Equals("fillForms"))
        {
            if (FillFormsExts.Contains(fileExt))
            {
                editMode = "fillForms";
            }
        }

        // Uses the document's own name and MIME type, not fileExt, so the type and fileType can
        // come from different sources.
        var documentType = GetDocumentType(document.Name, document.MimeType);
        // Any stored Favorite value, whatever it is, marks the document as a favorite.
        var favorite = document.Favorite.HasValue;
        var fillForms = false;

        // The permission set comes from the link's access flags and is then narrowed by the NoCopy
        // and NoPrint flags.
        var permissions = GetPermission(link);
        if (link.AccessType.HasFlag(AccessType.NoCopy))
        {
            permissions["copy"] = false;
        }

        if (link.AccessType.HasFlag(AccessType.NoPrint))
        {
            permissions["print"] = false;
        }

        var fullName = "Аноним";
        if (string.IsNullOrEmpty(fullName))
        {
            fullName = user?.Login;
        }

        // When a contact exists, its first name and surname replace the placeholder, with the
        // literal text "null" standing in for a missing part, e.g. FirstName "A" and no surname
        // gives "A null".
        var userContact = user?.Contact;
        if (userContact != null)
        {
            fullName = (userContact.FirstName ?? "null") + " " + (userContact.Surname ?? "null");
        }

        var photo = string.Empty;
        // An avatar URL is built only when the user has a photo; the API token is passed when an
        // API context exists.
        if (user != null)
        {
            if (user.PhotoId.HasValue)
            {
                photo = UrlsHelper.GetAvatarUrl(user.Id, _siteUrl, user.ApiContext?.Token);
            }
        }

        // Falls back to the default culture when there is no user or the user has no culture; this
        // value drives lang, region, logos and date formatting.
        var culture = request.User?.Culture ?? CultureConst.Default;

        var info = GetDocumentInfo(request, favorite, culture);
        // The go-back entry returns the user to the document's directory page.
        var customization = new Dictionary<string, object>
        {
            { "macros", fillForms },
            { "forcesave", true },
            { "goback", new Dictionary<string, object>
            {
                { "url", backUrl },
                { "blank", true },
                { "requestClose", true }
            } },
        };
        // The logo block is added only when the main logo URL is non-blank; the dark and light
        // entries may still be null.
        var logoUrl = _messageSettingsService.GetDefault(MessageKeys.EditorLogoUrl, null, culture);
        var logoDarkUrl = _messageSettingsService.GetDefault(MessageKeys.EditorDarkLogoUrl, null, culture);
        var logoLightUrl = _messageSettingsService.GetDefault(MessageKeys.EditorLightLogoUrl, null, culture);
        Dictionary<string, object> logo = null;
        if (!string.IsNullOrWhiteSpace(logoUrl))
        {
            logo = new Dictionary<string, object>
            {
                { "image", logoUrl },
                { "imageDark", logoDarkUrl },
                { "imageLight", logoLightUrl },
                { "url", _siteUrl ?? "" },
                { "visible", true }
            };
            customization.Add("logo", logo);
        }

        // The nested keys form the editor configuration; everything here, including later
        // additions, is covered by the signature.
        var config = new Dictionary<string, object>
        {
            { "type", editorType },
            { "lang", culture },
            { "location", culture },
            { "region", GetRegion(culture) },
            { "documentType", documentType },
            {
                "document", new Dictionary<string, object>
                {
                    { "title", filename },
                    { "url", dataModel.InternalUrl },
                    { "fileType", fileExt.Trim('.') },
                    { "key", key },
                    {"info", info },
                    {
                        "permissions", permissions
                    }
                }
            },
            {
                "editorConfig", new Dictionary<string, object>
                {
                    { "directUrl", url },
                    { "mode", mode },
                    { "lang", culture },
                    { "saveAsUrl", saveAsUrl },
                    { "callbackUrl", callbackUrl },
                    {
                        "user", new Dictionary<string, object>
                        {
                            { "id", dataModel.UserId },
                            { "name", fullName },
                            { "group", "" },
                            { "image", photo }
                        }
                    },
                    {
                       "embedded", new Dictionary<string, object>
                       {
                           { "saveUrl", url },
                           { "shareUrl", redirectionUrl },
                           { "toolbarDocked", "top" }
                       }
                    },
                    {
                        "customization", customization
                    }
                }
            }
        };

        // Desktop editors also get an events block, passed as a JavaScript object literal in a
        // string, plus full-size dimensions; these are added before signing, so they are inside
        // the token.
        if (request.EditorType == EditorType.Desktop)
        {
            var events = "{ \n" +
                         "                    onError: (err) => {\n" +
                         "                      console.log(err);\n" +
                         "                    },\n" +
                         "                    onDocumentReady: (obj) => {\n" +
                         "                      //debugger;\n" +
                         "                    },\n" +
                         "                    onRequestUsers: onRequestUsers\n" +
                         "                }";
            config.Add("events", events);
            config.Add("height", "100%");
            config.Add("width", "100%");
        }

        // The token is computed before the "token" key is added, so it signs the config without
        // itself.
        var token = Encode(config);

        dataModel.Jwt = token;

        config["token"] = token;

        // The same dictionary instance is stored on the data model and returned, so later changes
        // to one are visible through the other.
        dataModel.Payload = config;
        return Tuple.Create(token, (object)config);
    }

    /// <summary>
    /// Always includes favorite; folder only with a directory; owner only when OwnerId is positive
    /// and the owner's trimmed full name is non-blank; uploaded and created only when the document
    /// has a date.
    /// </summary>
    private Dictionary<string, object> GetDocumentInfo(
        GetPayloadRequest request,
        bool? favorite,
        string culture)
    {
        var info = new Dictionary<string, object>
        {
            { "favorite", favorite },
        };

        if (request.Directory != null)
        {
            info.Add("folder", request.Directory.Name ?? string.Empty);
        }

        var owner = request.Owner?.Contact?.FullName?.Trim();

        if (request.Document.OwnerId.GetValueOrDefault() > 0 &&
            !string.IsNullOrWhiteSpace(owner))
        {
            info.Add("owner", owner);
        }

        if (request.Document.Date.HasValue)
        {
            var uploaded = FormatUploaded(request.Document.Date.Value, request.User, culture);
            info.Add("uploaded", uploaded);
            // "created" uses the current thread culture and the unshifted date, unlike "uploaded".
            info.Add("created", request.Document.Date.Value.ToShortDateString());
        }

        return info;
    }

    /// <summary>
    /// Shifts the date by the user's time-zone offset and adds one more hour when that zone has a
    /// summer offset and the shifted time falls in summer time. For example, 10:00 with offset 180
    /// gives 13:00, or 14:00 in summer; without a user no shift is applied.
    /// </summary>
    private string FormatUploaded(DateTime uploaded, User user, string culture)
    {
        // calc time zone
        var tz = user == null ? null : _userSettingsService.GetTimeZone(user);

        var calcTime = uploaded.AddMinutes(tz?.UtcOffsetMinutes ?? 0);
        if (tz?.HasSummerOffset == true && calcTime.IsSummerTime())
        {
            calcTime = calcTime.AddMinutes(60);
        }

        // The "g" pattern gives short date plus short time in the chosen culture.
        return calcTime.ToString("g", GetCultureInfo(culture));
    }

    /// <summary>
    /// Maps the two short codes to full cultures and leaves every other value to the user-culture
    /// helper.
    /// </summary>
    private static CultureInfo GetCultureInfo(string culture) =>
        culture switch
        {
            "ru" => CultureInfo.GetCultureInfo("ru-RU"),
            "en" => CultureInfo.GetCultureInfo("en-US"),
            _ => CultureExtensions.TryGetUserCultureInfo(culture)
        };

    /// <summary>
    /// Any culture other than "ru" or "en" gets the "ru-RU" region, e.g. "de" gives "ru-RU".
    /// </summary>
    private static string GetRegion(string culture) =>
        culture switch
        {
            "ru" => "ru-RU",
            "en" => "en-US",
            _ => "ru-RU"
        };

    /// <summary>
    /// The branches are checked in order, so Read wins over every other flag and yields an
    /// all-false set, even for Read|Edit. The No* flags are applied last and add keys missing from
    /// the chosen set. For example, Edit|NoDownload gives chat, comment, edit and review true plus
    /// download false.
    /// </summary>
    private static Dictionary<string, object> GetPermission(LinkItem link)
    {
        Dictionary<string, object> permissions;
        if (link.AccessType.HasFlag(AccessType.Read))
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", false },
                { "comment", false },
                { "edit", false },
                { "review", false },
                { "fillForms", false },
                { "print", false },
                { "download", false },
                { "rename", false },
                { "copy", false }
            };
        }
        else if (link.AccessType.HasFlag(AccessType.Edit) ||
                 link.AccessType.HasFlag(AccessType.ObjectDelete) ||
                 link.AccessType.HasFlag(AccessType.CommentCreate) ||
                 link.AccessType.HasFlag(AccessType.UpdateNotAllowed))
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", true },
                { "comment", true },
                { "edit", true },
                { "review", true }
            };
        }
        else if (link.AccessType.HasFlag(AccessType.FormFill))
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", true },
                { "comment", true },
                { "edit", false }
            };
        }
        else if (link.AccessType.HasFlag(AccessType.EditComment))
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", true },
                { "comment", true },
                { "edit", false },
                { "review", true }
            };
        }
        else if (link.AccessType == 0)
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", true },
                { "comment", false },
                { "edit", false },
                { "review", false }
            };
        }
        else
        {
            permissions = new Dictionary<string, object>
            {
                { "chat", true },
                { "comment", false },
                { "edit", false }
            };
        }

        if (link.AccessType.HasFlag(AccessType.NoCopy))
        {
            permissions["copy"] = false;
        }

        if (link.AccessType.HasFlag(AccessType.NoPrint))
        {
            permissions["print"] = false;
        }

        if (link.AccessType.HasFlag(AccessType.NoDownload))
        {
            permissions["download"] = false;
        }

        return permissions;
    }

    /// <summary>
    /// Requires link and data model; user and MIME type may be null. Unlike the request overload,
    /// it does not write the token or payload onto the data model.
    /// </summary>
    [Obsolete("use GetPayload(GetPayloadRequest request) instead")]
    public Tuple<string, object> GetPayload(string fileName, string mimeType, LinkItem link, User user, LinkDataModel dataModel)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(dataModel);

        var callbackUrl = _serverApi + "/api/v1/Documents/UploadCallback";

        var key = link.VersionUid;

        // add mime type to extension get 
        var fileExt = string.Empty;
        if (!string.IsNullOrWhiteSpace(mimeType))
        {
            fileExt = mimeType.GetExtensionSafe();
        }

        if (string.IsNullOrWhiteSpace(fileExt))
        {
            fileExt = Path.GetExtension(fileName).ToLowerInvariantLocal();
        }

        var mode = "view";
        // Matches the whole flag value exactly, so a combination such as Edit|NoCopy falls to
        // "view", unlike the HasFlag checks in the newer overload.
        switch (link.AccessType)
        {
            case AccessType.FormFill:
            case AccessType.CommentCreate:
            case AccessType.Edit:
            case AccessType.UpdateNotAllowed:
                {
                    mode = "edit";
                    break;
                }

            default:
                mode = "view";
                break;
        }

        // Режим редактирования
        var editMode = "edit";
        var isEditable = EditedExts.Contains(fileExt);

        var type = "desktop";

        // Any extension outside ConvertExts is reported as ".docx", e.g. ".xlsx" becomes ".docx",
        // while ".pdf" is kept; this runs after isEditable was computed from the original
        // extension.
        if (!ConvertExts.Contains(fileExt))
        {
            fileExt = ".docx";
        }

        // With an empty MIME type only the file name decides; unlisted extensions default to
        // "word".
        var documentType = GetDocumentType(fileName, string.Empty);
        if ((!isEditable && editMode.Equals("edit")) ||
            editMode.Equals("fillForms"))
        {
            if (FillFormsExts.Contains(fileExt))
            {
                editMode = "fillForms";
            }
        }

        // Every caller of this overload gets the same fixed set: chat only, no comment or edit.
        var permissions = new Dictionary<string, object>();
        permissions = new Dictionary<string, object>
        {
            { "chat", true },
            { "comment", false },
            { "edit", false }
        };

        // Prefers the contact's full name, then the login, and uses "Anonymous" when there is no
        // user.
        var fullName = user?.Contact?.GetFullName();
        if (string.IsNullOrEmpty(fullName))
        {
            fullName = user?.Login;
        }

        if (user == null)
        {
            fullName = "Anonymous";
        }

        var culture = user?.Culture ?? CultureConst.Default;

        // The editor language and region are fixed to Russian here regardless of culture, and info
        // reports owner "Me" with the local current date.
        var config = new Dictionary<string, object>
        {
            { "type", type },
            { "documentType", documentType },
            { "lang", culture },
            { "location", culture },
            { "region", GetRegion(culture) },
            {
                "document", new Dictionary<string, object>
                {
                    { "title", fileName },
                    { "url", dataModel.InternalUrl },
                    { "fileType", fileExt.Trim('.') },
                    { "key", key },
                    {
                        "info", new Dictionary<string, object>
                        {
                            { "owner", "Me" },
                            { "uploaded", DateTime.Now.ToShortDateString() }
                        }
                    },
                    {
                        "permissions", permissions
                    }
                }
            },
            {
                "editorConfig", new Dictionary<string, object>
                {
                    { "mode", mode },
                    { "lang", "ru" },
                    { "location", "ru" },
                    { "region", "ru-RU" },
                    { "callbackUrl", callbackUrl },
                    {
                        "user", new Dictionary<string, object>
                        {
                            { "id", dataModel.UserId },
                            { "name", fullName },
                            { "group", "" }
                        }
                    }
                }
            }
        };

        return Tuple.Create(Encode(config), (object)config);
    }

    /// <summary>
    /// Each access rebuilds the list by splitting on '|' or ','; entries are lowercase with a
    /// leading dot, and Contains compares them case-sensitively.
    /// </summary>
    private static List<string> FillFormsExts => ".oform|.docx".Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    /// <summary>
    /// Public, so other code can check editability against the same list.
    /// </summary>
    public static List<string> EditedExts => ".docx|.xlsx|.csv|.pptx|.txt|.docxf".Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    public static List<string> ConvertExts => ".pdf|.docm|.dotx|.dotm|.dot|.doc|.odt|.fodt|.ott|.xlsm|.xlsb|.xltx|.xltm|.xlt|.xls|.ods|.fods|.ots|.pptm|.ppt|.ppsx|.ppsm|.pps|.potx|.potm|.pot|.odp|.fodp|.otp|.rtf|.mht|.html|.htm|.xml|.epub|.fb2".Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
}

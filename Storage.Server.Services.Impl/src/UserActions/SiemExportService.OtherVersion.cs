/*
 * Builds SIEM event lines in LEEF and CEF from user-action records. Each format method fills its
 * own pipe-separated header from the Product constant, the record's System, the stored version
 * text, the record Id and its Level. It then appends the key=value tail that GetExtension builds
 * the same way for both formats. TryParseJson turns a record's Json into the UserActionJsonBase
 * whose context supplies the src IP, and it logs and returns false on failure. The Version
 * property fills _version from the executing assembly, and the headers read that field.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.UserActions;
using System;
using System.Globalization;
using System.Reflection;
using Storage.Server.Services.Settings;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.Impl.UserActions
{
    public sealed class SiemExportService : ISiemExportService
    {
        private const int BatchSize = 100;
        private const int BatchOffset = 1;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IUserActionService _actionService;
        private readonly IUserActionRepository _userActionRepository;
        private readonly ILogger _logger;
        private string _version = string.Empty;
        private readonly object _sync = new();
        /// <summary>
        /// Written as the vendor field of both headers, while the record's System takes the product
        /// slot.
        /// </summary>
        private const string Product = "WELMEVIO";
        /// <summary>
        /// This is a double-checked lock: the outer test skips locking once a version is stored,
        /// and the inner test stops a second thread from overwriting it. An assembly with no
        /// version leaves _version null, so every later read tries again.
        /// </summary>
        private string Version
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_version))
                {
                    lock (_sync)
                    {
                        if (string.IsNullOrWhiteSpace(_version))
                        {
                            var version = Assembly.GetExecutingAssembly().GetName();
                            _version = version.Version?.ToString();
                        }
                    }
                }

                return _version;
            }
        }
        public SiemExportService(
            ICustomerSettingsService customerSettingsService,
            IUserActionRepository userActionRepository,
            ILoggerFactory loggerFactory,
            IUserActionService actionService
            )
        {
            _customerSettingsService = customerSettingsService;
            _userActionRepository = userActionRepository;
            _actionService = actionService;
            // The logger category is the runtime type of this service.
            _logger = loggerFactory.CreateLogger(GetType());
        }
        
        /// <summary>
        /// The delimiter field x20 declares a space as the attribute separator, which is why
        /// severity and the extension keys are joined by single spaces. With Id 42, Level 1 and
        /// System Docs, the line starts LEEF:2.0|{Product}|Docs|{version}|42|x20|severity=1 src=...
        /// </summary>
        private string GetLeefMessage(UserActionData data, UserActionJsonBase json)
        {
            /*
             * Формат LEEF: LEEF: Version|Vendor|Product|Version|EventID|Delimiter|Event Attribute(s)
             */

            string version = "2.0";

            string vendor = Product;

            string product = data.System;

            string productVersion = _version;

            //ID события (UserActionData.ID)
            string eventId = data.Id.ToString(CultureInfo.InvariantCulture);
            
            //Уровень важности (UserActionData.Level)
            //             0 (Info) - Информация. Событие не требует дополнительного анализа.
            //             1 (Event) - Предупреждение. Предполагает проверку администратором.
            //             2 (Severe) - Критическое событие.
            string severity = data.Level.ToString(CultureInfo.InvariantCulture);

            return 
                //Тип формата LEEF – первая запись
                $"LEEF:{version}|{vendor}|{product}|{productVersion}|{eventId}|x20|severity={severity} " +
                GetExtension(data, json);
        }
        
        /// <summary>
        /// Unlike LEEF, CEF carries the type name and severity as header fields. So Id 42, TypeName
        /// Login and Level 2 give CEF:0|{Product}|{System}|{version}|42|Login|2| followed directly
        /// by the extension. The header copy of the type name is not passed through EscapeValue.
        /// </summary>
        private string GetCefMessage(UserActionData data, UserActionJsonBase json)
        {
            /*
             * Формат CEF: CEF:Version|Device Vendor|Device Product|Device Version|Device Event Class ID|Name|Severity|Extension
             */

            string version = "0";
            string vendor = Product;
            string product = data.System;
            string productVersion = _version;
            //ID события (UserActionData.ID)
            string eventId = data.Id.ToString(CultureInfo.InvariantCulture);
            //Название + Идентификатор (UserActionData.TypeName)
            string typeName = data.TypeName;
            //Уровень важности (UserActionData.Level)
            //             0 (Info) - Информация. Событие не требует дополнительного анализа.
            //             1 (Event) - Предупреждение. Предполагает проверку администратором.
            //             2 (Severe) - Критическое событие.
            string severity = data.Level.ToString(CultureInfo.InvariantCulture);

            return 
                //Тип формата CEF – первая запись
                $"CEF:{version}|{vendor}|{product}|{productVersion}|{eventId}|{typeName}|{severity}|" +
                GetExtension(data, json);
        }

        /// <summary>
        /// Backslashes, '=' and line breaks in user name, description and type name are escaped;
        /// a missing JSON context leaves src empty.
        /// </summary>
        private static string GetExtension(UserActionData data, UserActionJsonBase json)
        {
            // Only the user name, description and type name are escaped; the IP, user id and Unix
            // date are written as produced.
            string typeName = EscapeValue(data.TypeName); //Название + Идентификатор (UserActionData.TypeName
            string severity = data.Level.ToString(CultureInfo.InvariantCulture); //Уровень важности (UserActionData.Level)
            string? ip = json?.Context?.Ip; //IP-адрес выполнения операции
            string userId =
                data.UserId.ToString(CultureInfo
                    .InvariantCulture); //Идентификатор пользователя (UserActionData.UserId)

            string userName = EscapeValue(data.UserName); //N Имя пользователя (UserActionData.UserName)
            string description = EscapeValue(data.Description); //Описание (UserActionData.Description)
            string date = data.Date.ToUnixTime()
                .ToString(CultureInfo
                    .InvariantCulture); //Unix-время, в котором произошло событие (UserActionData.Date)

            // The key order is fixed and both formats share it, with each key=value pair separated
            // by one space.
            return
                $"src={ip} userid={userId} username={userName} msg={description} devtime={date} type={typeName}";
        }

        /// <summary>
        /// Backslashes are doubled first so that the backslashes added by the later replacements
        /// are not doubled again: a\b=c becomes a\\b\=c, and a real line break becomes the two
        /// characters \n. A null input returns null, which the interpolation writes as nothing.
        /// </summary>
        private static string? EscapeValue(string? value)
        {
            return value?
                .Replace("\\", "\\\\")
                .Replace("=", "\\=")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }


        /// <summary>
        /// Returns true only when deserialization yields an object. JSON that reads as null, or any
        /// exception, leaves result null and logs a warning with the record Id; for an exception,
        /// only its message is logged.
        /// </summary>
        private bool TryParseJson(UserActionData userActionData, out UserActionJsonBase result)
        {
            bool isParsed = false;
            try
            {
                result = JsonConvert.DeserializeObject<UserActionJsonBase>(userActionData.Json);
                if (result != null)
                {
                    isParsed = true;
                }
                else
                {
                    _logger.LogWarning("User action with id \"{Id}\" was deserialized to null.", userActionData.Id);
                }
            }
            catch (Exception ex)
            {
                result = null;
                _logger.LogWarning("User action with id \"{Id}\" was not deserialized. Exception message: {ExceptionMessage}", userActionData.Id, ex.Message);
            }

            return isParsed;
        }
    }
}

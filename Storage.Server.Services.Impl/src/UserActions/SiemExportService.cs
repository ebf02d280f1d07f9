/*
 * Holds the dependencies and shared helpers of the SIEM export service: customer settings, user
 * action service and repository, and a logger created for the concrete type. A single static
 * serializer and the machine name are shared by all instances. The product version is read lazily
 * from the executing assembly. GetSeverity and TryParseJson turn stored levels and JSON payloads
 * into syslog severities and typed action objects without letting errors escape.
 */
using System;
using System.Reflection;
using Bsa.Search.Core.Abstractions.Configuration;
using Bsa.Search.Core.Abstractions.Rest;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using SyslogNet.Client;
using SyslogNet.Client.Serialization;
using SyslogNet.Client.Transport;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class SiemExportService : ISiemExportService
{
    private const int BatchSize = 100;
    private const int BatchOffset = 1;
    private static readonly ISyslogMessageSerializer SyslogSerializer = new SiemSyslogMessageSerializer();
    private static readonly string HostName = Environment.MachineName;

    /// <summary>
    /// Double-checked lock: the outer test skips locking once a version is cached, the inner one
    /// keeps two threads that both saw it empty from both reading it; an assembly without a version
    /// leaves the field null, so it is read again on every call.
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
                        var assemblyName = Assembly.GetExecutingAssembly().GetName();
                        _version = assemblyName.Version?.ToString();
                    }
                }
            }

            return _version;
        }
    }

    private string _version = string.Empty;

    private readonly object _sync = new();
    private readonly Storage.Server.Services.Settings.ICustomerSettingsService _customerSettingsService;
    private readonly Storage.Server.Services.UserActions.IUserActionService _actionService;

    private readonly Storage.Server.Dal.UserActions.IUserActionRepository _userActionRepository;
    private readonly ILogger _logger;
    private const string SyslogAppName = "TORTELIO";
    private const Facility SyslogFacility = Facility.LocalUse0;

    public SiemExportService(
        Storage.Server.Services.Settings.ICustomerSettingsService customerSettingsService,
        Storage.Server.Dal.UserActions.IUserActionRepository userActionRepository,
        ILoggerFactory loggerFactory, Storage.Server.Services.UserActions.IUserActionService actionService)
    {
        _customerSettingsService = customerSettingsService;
        _userActionRepository = userActionRepository;
        _actionService = actionService;
        _logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Levels defined in the Severity enum pass through unchanged; any other value, e.g. 42 or -1,
    /// becomes Informational.
    /// </summary>
    private static Severity GetSeverity(int level) => Enum.IsDefined((Severity)level) ? (Severity)level : Severity.Informational;

    /// <summary>
    /// Returns true only for a non-null result; a null result or any exception is logged as a
    /// warning with the record id, and result is null whenever false is returned.
    /// </summary>
    private bool TryParseJson(UserActionData userActionData, out UserActionJsonBase? result)
    {
        bool isCompleted = false;
        try
        {
            result = (UserActionJsonBase?)JsonConvert.DeserializeObject(userActionData.Json, typeof(UserActionJsonBase));
            if (result != null)
            {
                isCompleted = true;
            }
            else
            {
                _logger.LogWarning("User action with id \"{Id}\" was deserialized to null.",
                    userActionData.Id);
            }
        }
        catch (Exception ex)
        {
            result = null;

            _logger.LogWarning(
                "User action with id \"{Id}\" was not deserialized. Exception message: {ExceptionMessage}",
                userActionData.Id, ex.Message);
        }

        return isCompleted;
    }
}

/*
 * Imports a CSV of login and password rows and, for each login that matches a portal user, passes
 * that row's password and the user to the email service's SaveLink. Execute fills a list through
 * LoadData. LoadData reads the configured file, renames it and turns each data row into a
 * UserExportData via MapUsers. Execute then walks the list one user at a time. A failure for one
 * user is logged and the loop moves on, so one bad row does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.ExportUsers;

namespace Storage.Server.Processing.Commands;

public sealed class CsvExportEmailsCommand : ICommand
{
    private readonly ISettings _settings;
    private readonly IEmailService _emailService;
    private readonly IUserRepository _userRepository;

    private readonly ILogger _logger;

    /// <summary>
    /// Path of the CSV, taken from the "csvFile" setting with "emails.csv" as the default; a
    /// relative path resolves against the process's current directory.
    /// </summary>
    private readonly string _userCsv;

    public CsvExportEmailsCommand(ISettings settings, ILoggerFactory loggerFactory, IEmailService emailService,
        IUserRepository userRepository, ISingleRmqBus singleRmqBus)
    {
        _settings = settings;
        _emailService = emailService;
        _userRepository = userRepository;

        _logger = loggerFactory.CreateLogger<CsvExportUsersCommand>();

        _userCsv = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "csvFile", "emails.csv");
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var users = new List<UserExportData>();

        LoadData(_userCsv, users, MapUsers);

        foreach (var user in users)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Email processing: {Login}", user.Login);
            }

            // Rows with no login value get no lookup, although the log line above has already run
            // for them.
            if (!string.IsNullOrEmpty(user.Login))
            {
                try
                {
                    // Lookup by login; a null result means no portal user has that login, and the
                    // row is dropped without a log entry.
                    var portalUser = _userRepository.Get(user.Login);
                    if (portalUser != null)
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation("Try to set email password user: {UserId}; {UserEmail}", portalUser.Id,
                                portalUser.Email);
                        }

                        _emailService.SaveLink(user.Password, portalUser);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "{EMessage}", ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Generic reader: the first line gives the column names, each later line becomes one new
    /// TValue, and func writes each non-empty cell into it by column name. If the file is missing,
    /// the method returns at once and leaves the list empty.
    /// </summary>
    private static void LoadData<TValue>(string fileName, List<TValue> users, Action<string, TValue, string> func)
        where TValue : class, new()
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        // The whole file is read before it is moved, so the rename below does not touch the lines
        // already in memory.
        var items = File.ReadAllLines(fileName);

        var info = new FileInfo(fileName);
        // After the rename to "_" plus the name, the next run finds no file under the configured
        // name and does nothing, so each file is processed once; the true flag replaces an earlier
        // "_" copy.
        var nameProcessed = Path.Combine(info.Directory.FullName, $"_{info.Name}");
        info.MoveTo(nameProcessed, true);

        var headers = new Dictionary<int, string>();
        var separator = items.Length > 0 && items[0].Contains(';') ? ';' : ',';
        for (var i = 0; i < items.Length; i++)
        {
            // The header line picks the separator: ';' if it holds one, else ','. A value that
            // contains that separator is cut into extra columns.
            var array = items[i].Split(separator);

            if (i == 0)
            {
                FillHeaders(array, headers);
            }
            else
            {
                var obj = new TValue();

                for (var j = 0; j < array.Length; j++)
                {
                    var value = array[j];
                    // Empty cells and the text NULL, in any case, count as absent, so the field
                    // keeps its default.
                    if (string.IsNullOrEmpty(value) || value.ToUpperInvariant() == "NULL")
                    {
                        continue;
                    }

                    // Columns past the header's width, or under an empty header cell, have no
                    // entry in headers and are ignored.
                    if (headers.TryGetValue(j, out var field))
                    {
                        func.Invoke(field, obj, value);
                    }
                }

                // Every data line yields an object, even a blank one. A blank line splits into one
                // empty cell, so an object with all defaults is added and later skipped for
                // lacking a login.
                users.Add(obj);
            }
        }
    }

    /// <summary>
    /// Maps each column index to its lower-cased header name; empty header cells leave gaps in the
    /// indexes.
    /// </summary>
    private static void FillHeaders(string[] items, Dictionary<int, string> dict)
    {
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i].ToLowerInvariantLocal();
            if (!string.IsNullOrEmpty(item))
            {
                dict[i] = item;
            }
        }
    }

    /// <summary>
    /// Unknown column names fall through the switch and are ignored. Example: header "Login;Pass"
    /// and row "u1;x1" give Login "u1" and Password "x1".
    /// </summary>
    private static void MapUsers(string field, UserExportData obj, string item)
    {
        switch (field.ToLowerInvariantLocal())
        {
            case "username":
            case "login":
            case "user":
                obj.Login = item;
                break;
            case "email":
            case "mail":
                obj.Email = item;
                break;
            case "password":
            case "pass":
            case "pwd":
                obj.Password = item;
                break;
        }
    }
}

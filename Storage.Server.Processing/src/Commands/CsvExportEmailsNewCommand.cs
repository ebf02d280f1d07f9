/*
 * For every user of one configured customer, creates a mailbox record with a freshly generated
 * password through the email service's Save. Execute lists the customer's users and reloads each
 * one by id, skipping users without an email. For the rest it picks a matching email server and
 * saves. An error for one user is logged with its id and does not stop the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.Commands;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.ExportUsers;

namespace Storage.Server.Processing.Commands;

public sealed class CsvExportEmailsNewCommand : ICommand
{
    private readonly IEmailService _emailService;
    private readonly IUserRepository _userRepository;
    private readonly IEmailServerRepository _emailServerRepository;

    private readonly ILogger _logger;

    private readonly string _userCsv;
    /// <summary>
    /// Customer id comes from the "customer" setting, default 1; Execute queries only this
    /// customer's users.
    /// </summary>
    private int _customerId;

    public CsvExportEmailsNewCommand(ISettings settings, ILoggerFactory loggerFactory,
        IEmailService emailService, IUserRepository userRepository, IEmailServerRepository emailServerRepository)
    {
        _logger = loggerFactory.CreateLogger<CsvExportEmailsNewCommand>();
        _emailService = emailService;
        _userRepository = userRepository;
        _emailServerRepository = emailServerRepository;

        _customerId = MessageHandlerSettingsHelper.GetAttIntValue(settings, "customer", 1);
        _userCsv = MessageHandlerSettingsHelper.GetAttStrValue(settings, "csvFile", "emails.csv");
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var users = _userRepository.GetUsersByCustomers(new List<int> { _customerId });
        foreach (var user in users)
        {
            // Computed before the try, once per user, so each user gets its own value: a new
            // random GUID string passed through StringHelper.GetSha1Hash.
            string pwd = FileStorage.Contracts.Rest.Impl.FileStorage.StringHelper.GetSha1Hash(Guid.NewGuid().ToString());
            try
            {
                // The listed user is reloaded by id; a null record, or a null or empty email,
                // skips the user without saving.
                var userRecord = _userRepository.Get(user.Id);
                if (string.IsNullOrEmpty(userRecord?.Email))
                {
                    continue;
                }

                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Try to set email password user: {UserId}; {UserEmail}",
                        userRecord.Id, userRecord.Email);
                }

                var email = new UserEmail();
                // Picks the first server of the user's customer whose Domains text appears
                // anywhere in the email address. With no match, FirstOrDefault gives null and the
                // email is saved with no server.
                var emailServer = _emailServerRepository.GetServer(userRecord.CustomerId)
                    .FirstOrDefault(x => userRecord.Email.Contains(x.Domains));
                email.Password = pwd;
                email.Email = userRecord.Email;
                email.UserId = userRecord.Id;
                email.EmailServer = emailServer;
                // IsLink is false here, and the request carries both the new mailbox data and the
                // reloaded user record.
                _emailService.Save(new SaveEmailRequest
                {
                    Email = email,
                    User = userRecord,
                    IsLink = false,
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Id}; {EMessage}", user.Id, ex.Message);
            }
        }
    }

    /// <summary>
    /// Maps each column index to its lower-cased header name and skips empty header cells.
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
    /// Uses the same aliases as the CSV email import: login names, email names and password names
    /// each set the matching property, and any other field is ignored.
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

/*
 * Gathers email servers, customers, users and user email links into one BackupUserData object in
 * memory, and logs the start and end of the run. Users are fetched in two steps: the repository's
 * full list is passed back to GetByIds, which supplies the user models stored in the result.
 */
using Bsa.Msa.Common.Services.Commands;

using Microsoft.Extensions.Logging;

using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Customers;

namespace Storage.Server.Processing.Commands;

public sealed class BackupUsersCommand : ICommand
{
    private readonly IUserRepository _userRepository;
    private readonly ICustomersService _customersService;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly ILogger _logger;

    public BackupUsersCommand(IUserRepository userRepository, ILoggerFactory loggerFactory,
        ICustomersService customersService, IEmailServerRepository emailServerRepository, IUserEmailRepository userEmailRepository)
    {
        _userRepository = userRepository;
        _customersService = customersService;
        _emailServerRepository = emailServerRepository;
        _userEmailRepository = userEmailRepository;
        _logger = loggerFactory.CreateLogger<BackupUsersCommand>();
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        _logger.LogInformation("Start user backup");
        // Servers and customers are set in the initializer, while users and user emails are
        // assigned afterwards. Each repository and the customer service is called once per run.
        var result = new BackupUserData
        {
            EmailServers = _emailServerRepository.GetAll(),
            Customers = _customersService.GetAll(),
        };
        var users = _userRepository.GetAll();
        result.Users = _userRepository.GetByIds(users);
        result.UserEmails = _userEmailRepository.GetAll();
        _logger.LogInformation("End user backup");
    }
}

/// <summary>
/// A plain container for the four lists that BackupUsersCommand fills. No list is set by a
/// constructor or initializer, so each one is null until it is assigned.
/// </summary>
public sealed class BackupUserData
{
    public List<Storage.Server.Contracts.Models.Customer> Customers { get; set; }
    public List<Storage.Server.Contracts.Models.User> Users { get; set; }
    public List<EmailServer> EmailServers { get; set; }
    public List<UserEmail> UserEmails { get; set; }
}

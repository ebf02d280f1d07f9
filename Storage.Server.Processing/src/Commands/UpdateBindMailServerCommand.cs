/*
 * Registers the mailboxes of matching users on an integrated mail server. Up to 300 users are
 * found by a like-search on the server host name. For each user, every email is matched to a
 * server by domain and customer id. Emails on the server with that host name are added through the
 * integration service once its setup is confirmed. Errors are caught and logged per user.
 */
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Commands;

public sealed class UpdateBindMailServerCommand : ICommand
{
    private readonly ILogger _logger;
    private readonly IUserRepository _userRepository;
    private readonly IEmailService _emailService;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;

    public UpdateBindMailServerCommand(IUserRepository userRepository, IEmailService emailService,
        IUserEmailRepository userEmailRepository,
        IEmailServerIntegrationService emailServerIntegrationService, ILoggerFactory loggerFactory)
    {
        _userRepository = userRepository;
        _emailService = emailService;
        _userEmailRepository = userEmailRepository;
        _emailServerIntegrationService = emailServerIntegrationService;
        _logger = loggerFactory.CreateLogger<UpdateBindMailServerCommand>();
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        // Only one page is read, with offset 0 and count 300, so matches beyond the first 300
        // users are not handled in this run.
        foreach (var user in _userRepository.Get(new UserListConditions { Offset = 0, Count = 300, Query = "team.mailhost.example", CanLikeSearch = true }))
        {
            try
            {
                foreach (var userEmail in _userEmailRepository.GetByUserId(user.Id))
                {
                    // CustomerId оразователя
                    var server = _emailService.FindServerByDomain(userEmail.Email, user.CustomerId).FirstOrDefault();

                    if (server == null)
                    {
                        // Throwing here ends the loop over this user's emails. The catch below
                        // logs the error, and the next user is processed.
                        throw new ApiException(ApiStatusCode.BadRequest, ApiErrorCode.NotFoundEmailServer,
                            GlobalResources.NotFoundEmailServer);
                    }

                    // Servers with any other name are left untouched.
                    if (server.Name == "team.mailhost.example")
                    {
                        if (!_emailServerIntegrationService.HasIntegrationSetup(server))
                            throw new ApiException(ApiStatusCode.BadRequest, ApiErrorCode.SSHIntegrationNotSetup,
                                GlobalResources.SetupEmailSshIntegration);

                        // Each email is passed with a fixed password argument and its own record.
                        _emailServerIntegrationService.AddEmailCheckExists(userEmail.Email, "PASSWORD_PLACEHOLDER", userEmail);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
            }
        }
    }
}

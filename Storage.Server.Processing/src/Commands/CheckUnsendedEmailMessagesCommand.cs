/*
 * Command implementing ICommand that stores an injected email service in a field; both Execute and
 * Dispose return without doing any work.
 */
using Bsa.Msa.Common.Services.Commands;
using Storage.Server.Services.Emails;



namespace Storage.Server.Processing.Commands;


public class CheckUnsendedEmailMessagesCommand : ICommand
{
    private readonly IEmailService _emailService;

    public CheckUnsendedEmailMessagesCommand(IEmailService emailService)
    {
        _emailService = emailService;
    }

    public void Dispose()
    {
        
    }

    public void Execute()
    {
        
    }
}

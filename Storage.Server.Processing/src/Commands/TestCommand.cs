/*
 * Runs event invitation processing for one fixed email message and one fixed user. It loads the
 * message's stored invite and the message itself by the same id, then loads the user. Message,
 * user and CalDav body are then passed to ProcessCalendarObject.
 */
using Bsa.Msa.Common.Services.Commands;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Events;

namespace Storage.Server.Processing.Commands;

public sealed class TestCommand : ICommand
{
    private readonly IEventInvitationService _eventInvitationService;
    private readonly IEventEmailInviteRepository _eventEmailInviteRepository;
    private readonly IUserRepository _userRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;

    public TestCommand(IEventInvitationService eventInvitationService,
        IEventEmailInviteRepository eventEmailInviteRepository, IUserRepository userRepository,
        IEmailMessageRepository emailMessageRepository)
    {
        _eventInvitationService = eventInvitationService;
        _eventEmailInviteRepository = eventEmailInviteRepository;
        _userRepository = userRepository;
        _emailMessageRepository = emailMessageRepository;
    }

    public void Dispose()
    {
    }

    public void Execute()
    {
        var selectedInvite = _eventEmailInviteRepository.GetInviteByMessage(27953001, null);
        // GetByIds takes a list, so the single id is wrapped in one. FirstOrDefault yields null
        // when no message comes back.
        var selectedEmail = _emailMessageRepository.GetByIds(new List<long>{27953001}, false);

        var selectedCalendarObject =
            new MessageLinkedEventInvite { CalDavBody = selectedInvite.CalDavBody, EmailMessage = selectedEmail.FirstOrDefault() };

        var user = _userRepository.Get(414);

        // MessageLinkedEventInvite only groups the two values, and its parts are passed separately
        // here.
        _eventInvitationService.ProcessCalendarObject(selectedCalendarObject.EmailMessage, user,
            selectedCalendarObject.CalDavBody);
    }
}

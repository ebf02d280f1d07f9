/*
 * Obsolete handler for CalculateUserSpaceMessage: it keeps the quotas repository it is given, and
 * Handle returns without doing anything.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.UserQuotas;

namespace Storage.Server.Processing.Handlers;

[Obsolete("Old")]
class CalculateUserSpaceMessageHandler : IMessageHandler<CalculateUserSpaceMessage>
{
    private readonly IUserQuotasRepository _userQuotasRepository;

    public CalculateUserSpaceMessageHandler(IUserQuotasRepository userQuotasRepository)
    {
        _userQuotasRepository = userQuotasRepository;
    }

    public void Handle(CalculateUserSpaceMessage message)
    {
    }
}

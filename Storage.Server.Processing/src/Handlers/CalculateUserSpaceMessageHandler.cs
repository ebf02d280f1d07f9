/*
 * Accepts CalculateUserSpaceMessage and does nothing with it: Handle has an empty body and the
 * stored repository is never read.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserQuotas;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

/// <summary>
///     Handler. CalculateUserSpaceMessageHandler
/// </summary>
[Obsolete("Old")]
internal class CalculateUserSpaceMessageHandler : IMessageHandler<CalculateUserSpaceMessage>
{
	private readonly IUserQuotasRepository _userQuotasRepository;

	public CalculateUserSpaceMessageHandler(IUserQuotasRepository userQuotasRepository)
	{
		_userQuotasRepository = userQuotasRepository;
	}


	/// <summary>
	/// Returns at once; the message, even null, is not inspected.
	/// </summary>
	public void Handle(CalculateUserSpaceMessage message)
	{
	}
}

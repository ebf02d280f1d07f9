using Bsa.Msa.Common.Services.MessageHandling;

using Microsoft.Extensions.Logging;

using Storage.Server.Dal.Addresses;

namespace Storage.Server.Processing.Handlers.AddressesLoad;

/// <summary>
/// Обработчик сообщения для домов
/// </summary>
public class PersistHouseMessageHandler(IUploadAddressRepository uploadAddressRepository, ILogger<PersistHouseMessageHandler> logger)
    : IMessageHandler<PersistHouseMessage>
{
    /// <summary>
    /// Exceptions from saving houses are logged and rethrown, so a failed batch is reported
    /// back to the message handler pipeline.
    /// </summary>
    public void Handle(PersistHouseMessage message)
    {
        try
        {
            uploadAddressRepository.AddHouses(message.Elements);
        }
        catch (Exception e)
        {
            logger.LogError(e, e.Message);
            throw;
        }
    }
}

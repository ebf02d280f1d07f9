using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Dal.Addresses;

namespace Storage.Server.Processing.Handlers.AddressesLoad;

/// <summary>
/// Обработчик сообщения для квартир
/// </summary>
public class PersistRoomMessageHandler(IUploadAddressRepository uploadAddressRepository)
    : IMessageHandler<PersistRoomMessage>
{
    /// <summary>
    /// Exceptions from saving rooms propagate to the caller.
    /// </summary>
    public void Handle(PersistRoomMessage message)
    {
        uploadAddressRepository.AddRooms(message.Elements);
    }
}

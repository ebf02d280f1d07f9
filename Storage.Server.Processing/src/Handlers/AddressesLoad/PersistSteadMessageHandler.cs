/*
 * Hands the elements of each stead message to AddSteads on the upload address repository.
 * Exceptions propagate to the caller and are not logged here.
 */
using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Dal.Addresses;

namespace Storage.Server.Processing.Handlers.AddressesLoad;

/// <summary>
/// Обработчик сообщения для  земельного участка
/// </summary>
public class PersistSteadMessageHandler(IUploadAddressRepository uploadAddressRepository)
    : IMessageHandler<PersistSteadMessage>
{
    public void Handle(PersistSteadMessage message)
    {
        uploadAddressRepository.AddSteads(message.Elements);
    }
}

/*
 * Receives batches of address data from the message bus and passes each batch unchanged to the
 * upload address repository. Each handler accepts one message type and makes one repository call
 * with that message's Elements list. The apartment, car place and house messages derive from the
 * address message, so they carry the same AddressElement list and differ only in type.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Newtonsoft.Json;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Dal.Addresses;
using System.Collections.Generic;

namespace Storage.Server.Processing.Handlers.AddressesLoad;

public class PersistAddressMessage
{
    /// <summary>
    /// Passed to the repository untouched, so a null or empty list reaches the repository as it is.
    /// </summary>
    public List<AddressElement> Elements { get; set; }
}

public class PersistAddressMessageHandler : IMessageHandler<PersistAddressMessage>
{
    private readonly IUploadAddressRepository _uploadAddressRepository;

    public PersistAddressMessageHandler(IUploadAddressRepository uploadAddressRepository)
    {
        _uploadAddressRepository = uploadAddressRepository;
    }

    public void Handle(PersistAddressMessage message)
    {
        // Makes one call per message and keeps no state, so a repeated message stores the same
        // batch again unless the repository prevents it.
        _uploadAddressRepository.AddAddresses(message.Elements);
    }
}

/// <summary>
/// Carries AddressRelation items instead of AddressElement, which is why it does not derive from
/// PersistAddressMessage.
/// </summary>
public class PersistAddressRelationMessage
{
    public List<AddressRelation> Elements { get; set; }
}

public class PersistAddressRelationMessageHandler : IMessageHandler<PersistAddressRelationMessage>
{
    private readonly IUploadAddressRepository _uploadAddressRepository;

    public PersistAddressRelationMessageHandler(IUploadAddressRepository uploadAddressRepository)
    {
        _uploadAddressRepository = uploadAddressRepository;
    }

    public void Handle(PersistAddressRelationMessage message)
    {
        _uploadAddressRepository.AddRelations(message.Elements);
    }
}

/// <summary>
/// Adds no members, so it carries the same Elements list. Its distinct type is what
/// PersistApartmentMessageHandler is registered against.
/// </summary>
public class PersistApartmentMessage : PersistAddressMessage
{
}

public class PersistApartmentMessageHandler : IMessageHandler<PersistApartmentMessage>
{
    private readonly IUploadAddressRepository _uploadAddressRepository;

    public PersistApartmentMessageHandler(IUploadAddressRepository uploadAddressRepository)
    {
        _uploadAddressRepository = uploadAddressRepository;
    }

    public void Handle(PersistApartmentMessage message)
    {
        _uploadAddressRepository.AddApartments(message.Elements);
    }
}

public class PersistCarplaceMessage : PersistAddressMessage
{
}

public class PersistCarplaceMessageHandler : IMessageHandler<PersistCarplaceMessage>
{
    private readonly IUploadAddressRepository _uploadAddressRepository;

    public PersistCarplaceMessageHandler(IUploadAddressRepository uploadAddressRepository)
    {
        _uploadAddressRepository = uploadAddressRepository;
    }

    public void Handle(PersistCarplaceMessage message)
    {
        // The car place batch uses the same AddressElement list type as plain addresses and goes
        // to a separate repository method.
        _uploadAddressRepository.AddCarPlaceses(message.Elements);
    }
}

public class PersistHouseMessage : PersistAddressMessage
{
}

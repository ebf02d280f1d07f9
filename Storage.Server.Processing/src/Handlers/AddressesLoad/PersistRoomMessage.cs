namespace Storage.Server.Processing.Handlers.AddressesLoad;

/// <summary>
/// Сообщение для сохранения квартиры
/// </summary>
public class PersistRoomMessage : PersistAddressMessage
{
}

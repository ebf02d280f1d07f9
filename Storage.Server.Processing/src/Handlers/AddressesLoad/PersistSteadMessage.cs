namespace Storage.Server.Processing.Handlers.AddressesLoad;

/// <summary>
/// Сообщение для сохранения земельного участка
/// </summary>
public class PersistSteadMessage : PersistAddressMessage
{
}

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Queue payload that starts the export of all users to the other system; the handler reads
/// everything it needs from the settings, so the message carries no data.
/// </summary>
public sealed class StartExportUserOtherSystemMessage
{
}

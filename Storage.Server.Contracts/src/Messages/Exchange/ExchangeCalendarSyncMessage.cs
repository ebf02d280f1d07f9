/*
 * Carries only a correlation id string, with no customer or other payload.
 */
namespace Storage.Server.Contracts.Messages.Exchange;

public sealed class ExchangeCalendarSyncMessage
{
    public string CorrelationId { get; set; }
}

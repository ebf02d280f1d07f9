/*
 * Carries a customer id and a correlation id string, both settable.
 */
namespace Storage.Server.Contracts.Messages.Exchange;

public sealed class ExchangeCalendarSyncCustomerMessage
{
    public int CustomerId { get; set; }

    public string CorrelationId { get; set; }
}

/*
 * Recalculates quota metrics for one customer on request. The pending CustomerMetrics recalc
 * request is completed first, then the user quotas repository recomputes that customer's metrics.
 * The message type is declared here and is published by the directory size handler.
 */
using System;

using Bsa.Msa.Common.Services.MessageHandling;

using Storage.Server.Dal.Recalc;
using Storage.Server.Dal.UserQuotas;

namespace Storage.Server.Processing.Handlers;

public sealed class RecalcCustomerMetricsMessageHandler : IMessageHandler<RecalcCustomerMetricsMessage>
{
    private readonly IUserQuotasRepository _quotasRepository;
    private readonly IRecalcRequestRepository _recalcRequestRepository;

    public RecalcCustomerMetricsMessageHandler(IUserQuotasRepository quotasRepository, IRecalcRequestRepository recalcRequestRepository)
    {
        _quotasRepository = quotasRepository;
        _recalcRequestRepository = recalcRequestRepository;
    }

    public void Handle(RecalcCustomerMetricsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        _recalcRequestRepository.Complete(RecalcEntityType.CustomerMetrics, message.CustomerId);
        _quotasRepository.RecalcMetricsForCustomer(message.CustomerId);
    }
}

/// <summary>
/// CustomerId is the only payload, and it keys both the recalc request and the metrics update.
/// </summary>
public sealed class RecalcCustomerMetricsMessage
{
    public int CustomerId { get; set; }
}

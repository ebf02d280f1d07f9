// Stand-in for the outside e-shop payment provider (not available here): the order and request shapes it
// exchanges as JSON. Status and payment-state codes are those of the project's EShop enums.

namespace EShop.PaymentProvider;

public enum EShopOrderStatus
{
    Unknown = 0,
    AwaitingForPayment = 1,
    InProgress = 2,
    Completed = 4,
    Cancelled = 7
}

public enum EShopPaymentState
{
    Unknown = 0,
    IsNotPaid = 1,
    IsPaid = 2,
    Canceled = 3,
    PartlyPaid = 4
}

public sealed class CreateOrderRequest
{
    public string OrderId { get; set; }
    public string IdempotenceKey { get; set; }
    public double Amount { get; set; }
    public string Description { get; set; }
    public string Email { get; set; }
    public string Name { get; set; }
    public int UserType { get; set; }
}

public sealed class SetPaymentStateRequest
{
    public EShopPaymentState PaymentState { get; set; }
}

public sealed class EShopOrder
{
    public string Id { get; set; }
    public string OrderId { get; set; }
    public string IdempotenceKey { get; set; }
    public double Amount { get; set; }
    public string Description { get; set; }
    public string Email { get; set; }
    public string PaymentUrl { get; set; }
    public EShopOrderStatus Status { get; set; }
    public EShopPaymentState PaymentState { get; set; }
    public DateTime CreatedOn { get; set; }
}

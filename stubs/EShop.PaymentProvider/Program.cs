// Stand-in for the outside e-shop payment provider (not available here): an HTTP server on this machine that
// creates orders and reports their payment state. Every order stays unpaid unless a test sets its state
// through POST /orders/{id}/payment-state. Listens on the address in "Urls" (default http://localhost:5091).

using System.Collections.Concurrent;
using EShop.PaymentProvider;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:5091");

var app = builder.Build();
var orders = new ConcurrentDictionary<string, EShopOrder>();

// Creates an order; the same OrderId (or idempotence key) returns the order made before.
app.MapPost("/orders", (CreateOrderRequest request, HttpContext context) =>
{
    if (string.IsNullOrWhiteSpace(request.OrderId))
        return Results.BadRequest(new { error = "OrderId is required" });
    if (request.Amount < 0)
        return Results.BadRequest(new { error = "Amount can not be negative" });

    var existing = orders.Values.FirstOrDefault(x => x.OrderId == request.OrderId
        || (!string.IsNullOrEmpty(request.IdempotenceKey) && x.IdempotenceKey == request.IdempotenceKey));
    if (existing != null)
        return Results.Ok(existing);

    var id = Guid.NewGuid().ToString("N");
    var order = new EShopOrder
    {
        Id = id,
        OrderId = request.OrderId,
        IdempotenceKey = request.IdempotenceKey,
        Amount = request.Amount,
        Description = request.Description,
        Email = request.Email,
        PaymentUrl = $"{context.Request.Scheme}://{context.Request.Host}/pay/{id}",
        Status = EShopOrderStatus.AwaitingForPayment,
        PaymentState = EShopPaymentState.IsNotPaid,
        CreatedOn = DateTime.UtcNow
    };
    orders[id] = order;
    return Results.Ok(order);
});

app.MapGet("/orders/{id}", (string id) =>
    orders.TryGetValue(id, out var order) ? Results.Ok(order) : Results.NotFound());

app.MapGet("/orders/by-order/{orderId}", (string orderId) =>
{
    var order = orders.Values.FirstOrDefault(x => x.OrderId == orderId);
    return order != null ? Results.Ok(order) : Results.NotFound();
});

// Cancels an order that is not paid yet; a paid order stays paid.
app.MapPost("/orders/{id}/cancel", (string id) =>
{
    if (!orders.TryGetValue(id, out var order))
        return Results.NotFound();

    lock (order)
    {
        if (order.PaymentState != EShopPaymentState.IsPaid)
        {
            order.Status = EShopOrderStatus.Cancelled;
            order.PaymentState = EShopPaymentState.Canceled;
        }
    }

    return Results.Ok(order);
});

// Test hook: the only way an order becomes anything but unpaid.
app.MapPost("/orders/{id}/payment-state", (string id, SetPaymentStateRequest request) =>
{
    if (!orders.TryGetValue(id, out var order))
        return Results.NotFound();

    lock (order)
    {
        order.PaymentState = request.PaymentState;
        order.Status = request.PaymentState switch
        {
            EShopPaymentState.IsPaid => EShopOrderStatus.Completed,
            EShopPaymentState.Canceled => EShopOrderStatus.Cancelled,
            EShopPaymentState.PartlyPaid => EShopOrderStatus.InProgress,
            _ => EShopOrderStatus.AwaitingForPayment
        };
    }

    return Results.Ok(order);
});

// The payment page only says that nothing can be paid here.
app.MapGet("/pay/{id}", (string id) =>
    orders.ContainsKey(id)
        ? Results.Text("Payment provider stand-in: payments are not taken here, the order stays unpaid.")
        : Results.NotFound());

app.Run();

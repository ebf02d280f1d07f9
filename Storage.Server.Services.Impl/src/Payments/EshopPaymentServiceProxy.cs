/*
 * Talks to the e-shop payment provider over HTTP with JSON bodies. PaymentOrderAsync posts a new
 * order. ProcessPayment and GetPaymentStatus read an order back by the local order id, and
 * CancelPayment posts a cancel using the provider's own id. Every call builds its request in
 * CreateMessage, which prefixes the configured base address, then passes the response through
 * EnsureSuccess and maps the order through MapStatus. Only PaymentOrderAsync is asynchronous; the
 * other three block on the synchronous Send.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments;
using Storage.Server.Contracts.Payments.Entities;

namespace Storage.Server.Services.Impl.Payments
{
    /// <summary>
    /// Client of the e-shop payment provider. The provider's address is the setting "Payments:EShopUrl";
    /// orders are created there and their payment state is read back and mapped to <see cref="PaymentStatus"/>.
    /// </summary>
    public sealed class EshopPaymentServiceProxy : IPaymentServiceProxy
    {
        /// <summary>
        /// Setting that holds the provider's base address.
        /// </summary>
        public const string EShopUrlSetting = "Payments:EShopUrl";

        /// <summary>
        /// One client is shared by all instances and calls, so its 30-second timeout applies to
        /// every request. A timeout comes back as an exception from Send or SendAsync, not as a
        /// status code.
        /// </summary>
        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _baseUrl;

        public EshopPaymentServiceProxy(IConfiguration configuration)
        {
            // The trailing slash is removed because every path starts with one, so a base ending
            // in '/' plus "/orders" does not give "//orders". A missing setting leaves null here,
            // and CreateMessage rejects that later.
            _baseUrl = configuration[EShopUrlSetting]?.TrimEnd('/');
        }

        /// <summary>
        /// Nothing is paid here. It only reads the provider's order for the local order id and
        /// copies it into a new PaymentOrder stamped with the current UTC time.
        /// </summary>
        public PaymentOrder ProcessPayment(string orderId)
        {
            // The id is escaped so characters such as '/' or '?' stay inside one path segment.
            var order = Send<EShopOrder>(HttpMethod.Get, $"/orders/by-order/{Uri.EscapeDataString(orderId)}", null);
            return new PaymentOrder
            {
                OrderId = order.OrderId,
                ExternalId = order.Id,
                Url = order.PaymentUrl,
                Amount = order.Amount,
                Description = order.Description,
                Status = MapStatus(order),
                Timestamp = DateTime.UtcNow
            };
        }

        public PaymentStatus GetPaymentStatus(string orderId)
        {
            var order = Send<EShopOrder>(HttpMethod.Get, $"/orders/by-order/{Uri.EscapeDataString(orderId)}", null);
            return MapStatus(order);
        }

        /// <summary>
        /// This takes the provider's id (ExternalId), not the local order id, and maps the order
        /// state that the cancel call returns.
        /// </summary>
        public PaymentStatus CancelPayment(string externalId)
        {
            var order = Send<EShopOrder>(HttpMethod.Post, $"/orders/{Uri.EscapeDataString(externalId)}/cancel", null);
            return MapStatus(order);
        }

        /// <summary>
        /// The passed PaymentOrder is filled from the provider's answer rather than replaced:
        /// ExternalId, Url and Status are written onto it and the same instance is returned.
        /// request and user may be null, and their fields are then sent as null. The user type is
        /// always Juridical.
        /// </summary>
        public async Task<PaymentOrder> PaymentOrderAsync(PaymentRequest request, PaymentOrder payment, User user)
        {
            ArgumentNullException.ThrowIfNull(payment);

            var body = new EShopCreateOrder
            {
                OrderId = payment.OrderId,
                IdempotenceKey = request?.IdempontenceCode,
                Amount = payment.Amount,
                Description = payment.Description,
                Email = user?.Email,
                Name = user?.Contact?.FirstName,
                UserType = EShopUserType.Juridical
            };

            using var message = CreateMessage(HttpMethod.Post, "/orders", body);
            using var response = await HttpClient.SendAsync(message).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // This check runs before deserializing, so an error body is reported together with its
            // status code instead of being parsed as an order.
            EnsureSuccess(response, text);

            var order = JsonConvert.DeserializeObject<EShopOrder>(text);
            payment.ExternalId = order.Id;
            payment.Url = order.PaymentUrl;
            payment.Status = MapStatus(order);
            return payment;
        }

        /// <summary>
        /// Paid is Succeeded; a cancelled, expired or failed order is Canceled; anything else is still Pending.
        /// </summary>
        private static PaymentStatus MapStatus(EShopOrder order)
        {
            // Payment state is checked first, so an order marked paid counts as Succeeded even if
            // its order status is also Cancelled or Expired.
            if (order.PaymentState == EShopPaymentState.IsPaid)
                return PaymentStatus.Succeeded;

            if (order.PaymentState == EShopPaymentState.Canceled
                || order.Status is EShopOrderStatus.Cancelled or EShopOrderStatus.Expired or EShopOrderStatus.Error)
                return PaymentStatus.Canceled;

            return PaymentStatus.Pending;
        }

        private T Send<T>(HttpMethod method, string path, object body)
        {
            using var message = CreateMessage(method, path, body);
            // The synchronous Send blocks the calling thread for as long as the client timeout
            // allows.
            using var response = HttpClient.Send(message);
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var text = reader.ReadToEnd();
            EnsureSuccess(response, text);
            return JsonConvert.DeserializeObject<T>(text);
        }

        private HttpRequestMessage CreateMessage(HttpMethod method, string path, object body)
        {
            // Checked on use, so the service can be built without the setting and fails only when a payment is made.
            if (string.IsNullOrWhiteSpace(_baseUrl))
                throw new InvalidOperationException($"Setting {EShopUrlSetting} is not set");

            // This is plain string concatenation, so every path must begin with '/'.
            var message = new HttpRequestMessage(method, _baseUrl + path);
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // GET calls pass null and so carry no body and no Content-Type.
            if (body != null)
                message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return message;
        }

        private static void EnsureSuccess(HttpResponseMessage response, string text)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Payment provider answered {(int)response.StatusCode}: {text}", null, response.StatusCode);
        }

        private sealed class EShopCreateOrder
        {
            public string OrderId { get; set; }
            public string IdempotenceKey { get; set; }
            public double Amount { get; set; }
            public string Description { get; set; }
            public string Email { get; set; }
            public string Name { get; set; }
            public EShopUserType UserType { get; set; }
        }

        private sealed class EShopOrder
        {
            public string Id { get; set; }
            public string OrderId { get; set; }
            public double Amount { get; set; }
            public string Description { get; set; }
            public string PaymentUrl { get; set; }
            public EShopOrderStatus Status { get; set; }
            public EShopPaymentState PaymentState { get; set; }
        }
    }
}

using Storage.Server.Contracts.Payments;

namespace Storage.Server.Services.Impl.Payments
{
    /// <summary>
    /// Proxy for sending e-mails through the payment service (see <see cref="IEmailSenderService"/>);
    /// no caller in this build sends through it yet.
    /// </summary>
    public sealed class EmailSenderService : IEmailSenderService
    {
    }
}

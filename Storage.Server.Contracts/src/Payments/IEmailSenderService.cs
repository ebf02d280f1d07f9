namespace Storage.Server.Contracts.Payments
{
    /// <summary>
    /// Proxy for sending e-mails through the payment service, registered by the host's RepositoryLoad
    /// beside the payment services. No caller in this build sends through it yet.
    /// </summary>
    public interface IEmailSenderService
    {
    }
}

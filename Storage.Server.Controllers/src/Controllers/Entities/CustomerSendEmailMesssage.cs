/*
 * Subject and body text, addressed to every user whose id is in UserIds.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CustomerSendEmailMesssage
{
    public List<long> UserIds { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }
}

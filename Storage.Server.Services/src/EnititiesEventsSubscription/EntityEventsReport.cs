/*
 * Plain holder pairing a document id with a name and URL.
 */
namespace Storage.Server.Services.EnititiesEventsSubscription;

public sealed class EntityEventsReport
{
    public long DocumentId { get; set; }

    public string Name { get; set; }

    public string Url { get; set; }
}

/*
 * Stores a feedback message with its title and contact data, an optional user and rating, client
 * details such as IP, version, OS version and license, a type, a source, and the ids of attached
 * files.
 */
namespace Storage.Server.Dal.Settings;

public sealed class Feedback
{
    public long Id { get; set; }

    public string Title { get; set; }

    public string Message { get; set; }

    public string Contact { get; set; }

    public string ContactName { get; set; }

    public long? UserId { get; set; }

    public int? Rating { get; set; }

    public string Ip { get; set; }

    public string Version { get; set; }

    public string OsVersion { get; set; }

    public string License { get; set; }

    public string Type { get; set; }

    public string From { get; set; }

    public long[] FileIds { get; set; }
}

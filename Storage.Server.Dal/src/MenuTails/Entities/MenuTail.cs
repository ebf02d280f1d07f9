/*
 * Holds one customer's menu tail row, with titles kept as JSON text, plus a tail-id and order
 * pair.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Newtonsoft.Json;

namespace Storage.Server.Dal.MenuTails.Entities;

public sealed class MenuTail
{
    public long Id { get; set; }
    public string TitlesJson { get; set; }
    /// <summary>
    /// Parses TitlesJson on every read, so each access builds a fresh dictionary; blank or null
    /// text yields an empty one.
    /// </summary>
    public Dictionary<string, string> Titles => string.IsNullOrWhiteSpace(TitlesJson) ? new Dictionary<string, string>(0) : JsonConvert.DeserializeObject<Dictionary<string, string>>(TitlesJson);
    public string Url { get; set; }
    public Modules Module { get; set; }
    public int Order { get; set; }
    public long? IconFileId { get; set; }
    public TailType TailType { get; set; }
    public long CustomerId { get; set; }
}


public sealed class MenuTailOrder
{
    public long TailId { get; set; }
    public int Order { get; set; }
}

/*
 * Holds a country's id, local and general names, hash and raw JSON.
 */
namespace Storage.Server.Contracts.Entities.Geo;

public sealed class Country
{
    public long Id { get; set; }
    public string LocalName { get; set; }
    public string Name { get; set; }
    public string Hash { get; set; }
    public string Json { get; set; }
}

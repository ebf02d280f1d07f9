/*
 * Places a named point in a city and country, with decimal latitude and longitude, a hash and raw
 * JSON.
 */
namespace Storage.Server.Contracts.Entities.Geo;

public sealed class GeoName
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Hash { get; set; }
    public City City { get; set; }
    public Country Country { get; set; }
    public decimal Latitude { get; set; }
    public decimal Longitude { get; set; }
    public string Json { get; set; }
}

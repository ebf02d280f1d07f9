/*
 * A named place with a city, a country and a latitude/longitude point.
 */
namespace Storage.Server.Services.SearchServices.Enitites
{
    public sealed class GeoLocation
    {
        public string City { get; set; }

        public string Country { get; set; }

        public string Name { get; set; }

        public GeoPoint Position { get; set; }
    }
}

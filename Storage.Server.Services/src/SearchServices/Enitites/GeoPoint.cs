/*
 * Latitude and longitude held as decimal, so values keep their exact decimal digits.
 */
namespace Storage.Server.Services.SearchServices.Enitites
{
    public class GeoPoint
    {
        public decimal Latitude { get; set; }

        public decimal Longitude { get; set; }
    }
}

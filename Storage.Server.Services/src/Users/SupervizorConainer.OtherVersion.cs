/*
 * Plain data holder pairing an id and name with an optional customer id and a count.
 */
namespace Storage.Server.Services.Users
{
    public sealed class SupervizorConainer
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int? CustomerId { get; set; }
        public int Count { get; set; }
    }
}

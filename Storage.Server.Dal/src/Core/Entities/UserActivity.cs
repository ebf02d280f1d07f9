/*
 * Holds a customer's activity at a date: visitors, authentications, documents, files and a Count
 * value.
 */
namespace Storage.Server.Dal.Core.Entities
{
    public sealed class UserActivity
    {
        public DateTime Date { get; set; }

        public int CustomerId { get; set; }

        public int Visitors { get; set; }

        public int Auths { get; set; }

        public int Documents { get; set; }

        public int Files { get; set; }

        public int Count { get; set; }
    }
}

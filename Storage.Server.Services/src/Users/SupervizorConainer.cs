/*
 * Only Id is renamed for JSON, to "id"; Name, the nullable CustomerId and Count keep their
 * property names.
 */
using Newtonsoft.Json;
namespace Storage.Server.Services.Users
{
    public sealed class SupervizorConainer
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        public string Name { get; set; }

        public int? CustomerId { get; set; }

        public int Count { get; set; }
    }
}

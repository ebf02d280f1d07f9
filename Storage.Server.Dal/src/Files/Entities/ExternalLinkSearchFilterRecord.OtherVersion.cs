/*
 * Holds a named filter saved for a user, with its settings kept as a raw JSON string.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class ExternalLinkSearchFilterRecord
    {
        public long Id { get; set; }

        public long UserId { get; set; }

        public string Name { get; set; }

        public string Json { get; set; }
    }
}

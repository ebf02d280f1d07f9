/*
 * EmailJunkToken keeps per-token ham and spam counts as int, and EmailJunkCorpus keeps the same
 * two tallies as long totals.
 */
namespace Storage.Server.Dal.Emails.Entities
{
    public sealed class EmailJunkToken
    {
        public string Token { get; set; }
        public int HamCount { get; set; }
        public int SpamCount { get; set; }
    }

    public sealed class EmailJunkCorpus
    {
        public long HamCount { get; set; }
        public long SpamCount { get; set; }
    }
}

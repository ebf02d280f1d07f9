namespace Storage.Server.Common.Extensions
{
    /// <summary>
    /// Chat addresses (JIDs) of users and rooms.
    /// </summary>
    public static class ChatJidExtensions
    {
        /// <summary>
        /// The bare JID in the form it is stored: trimmed, lower case, without the "/resource" part;
        /// null stays null.
        /// </summary>
        public static string NormalizeJid(this string jid)
        {
            if (jid == null)
                return null;

            string value = jid.Trim();
            int slash = value.IndexOf('/');
            if (slash >= 0)
                value = value.Substring(0, slash);

            return value.ToLowerInvariant();
        }
    }
}

namespace Storage.Server.Common
{
    /// <summary>
    /// Kinds of messages of the earlier notification handlers. The name is the prefix of the
    /// message's texts in the MessageSettings table ("&lt;Type&gt;|Subject", "&lt;Type&gt;|BodyText",
    /// "&lt;Type&gt;|BodyHtml").
    /// </summary>
    public enum MessageSettingsTypeEnum
    {
        /// <summary>Invitation sent to a contact.</summary>
        EmailInvite = 1,

        /// <summary>Notice that the user was mentioned in a document.</summary>
        DocumentMentionNotification = 2
    }
}

namespace Storage.Server.Common
{
    /// <summary>
    /// Kinds of system messages. The name is the prefix of the message's texts in the
    /// MessageSettings table: "&lt;Type&gt;|Subject", "&lt;Type&gt;|BodyText", "&lt;Type&gt;|BodyHtml".
    /// </summary>
    public enum MessageSettingsType
    {
        /// <summary>Confirmation of a new password sent to the user's address.</summary>
        EmailNewPasswordConfirmation = 1,

        /// <summary>Notice that the user's login has changed.</summary>
        LoginChange = 2,

        /// <summary>Notice that someone signed in with the address.</summary>
        NotificationSignInAnEmail = 3,

        /// <summary>Notice of an action in the document editor (a comment or mention).</summary>
        DocumentServerActionMessage = 4,
        /// <summary>Invitation sent to a contact (MessageSettingsTypeEnum.EmailInvite of the earlier handlers, the same texts).</summary>
        EmailInvite = 5
    }
}

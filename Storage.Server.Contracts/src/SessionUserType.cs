namespace Storage.Server.Contracts
{
    /// <summary>
    /// Entity types of FilePreviewLinks."EntityType"; the numbers of EntityTypes.
    /// </summary>
    public enum SessionUserType
    {
        /// <summary> A mail attachment (EntityTypes.EmailAttachment, 33) </summary>
        EmailAttachment = (int)EntityTypes.EmailAttachment
    }
}

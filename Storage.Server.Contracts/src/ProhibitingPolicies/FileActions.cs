namespace Storage.Server.Contracts.ProhibitingPolicies
{
    /// <summary>
    /// Disk action codes under the names of the module catalogue (004 ProhibitingPoliciesService.Prohibitions).
    /// They are the codes the policy rules store and the disk validator and checker compare
    /// (<see cref="ProhibitionActionTypes.Disk"/>); each name takes the code whose entity types and
    /// parameters match its catalogue entry.
    /// </summary>
    public static class FileActions
    {
        /// <summary>
        /// File content given to others under an access level, from folders of given types: the share rule
        /// (its access-type and folder-type lists are what the share check reads).
        /// </summary>
        public const int GetFileContent = ProhibitionActionTypes.Disk.ShareAccessRule;

        /// <summary>
        /// Changing a file's content protection (the validator takes this code for files only).
        /// </summary>
        public const int UpdateFileContent = ProhibitionActionTypes.Disk.UseDocumentProtection;

        /// <summary>
        /// Taking a folder out to an external link.
        /// </summary>
        public const int MoveFileOrFolder = ProhibitionActionTypes.Disk.CreateExternalLink;

        /// <summary>
        /// Seeing a file or folder in the structure (the action the hidden sections are computed for).
        /// </summary>
        public const int GetFileStructure = ProhibitionActionTypes.Disk.ViewEntity;
    }
}

using Storage.Server.Contracts.ProhibitingPolicies;

namespace Storage.Server.Contracts
{
    /// <summary>
    /// Disk-module prohibiting policies as the disk checker (004 DiskProhibitingPolicyModuleCheckAccessService) names them.
    /// </summary>
    public static class DiskPolicies
    {
        /// <summary>
        /// Disk action codes stored in the policy rules. The four that the rules of this version hold keep their
        /// codes (<see cref="ProhibitionActionTypes.Disk"/>); the other actions take the next free codes after them.
        /// </summary>
        public enum ActionTypes
        {
            /// <summary>Sharing (access rule); the same code as ShareAccessRule.</summary>
            Share = ProhibitionActionTypes.Disk.ShareAccessRule,

            /// <summary>Creating an external link; the same code as CreateExternalLink.</summary>
            ExternalLinkCreate = ProhibitionActionTypes.Disk.CreateExternalLink,

            /// <summary>Putting document protection on a file; the same code as UseDocumentProtection.</summary>
            DocumentProtection = ProhibitionActionTypes.Disk.UseDocumentProtection,

            /// <summary>Viewing a file or folder; the same code as ViewEntity.</summary>
            View = ProhibitionActionTypes.Disk.ViewEntity,

            /// <summary>Downloading (loading) an entity; the next free disk code.</summary>
            Load = 100005,

            /// <summary>Moving an entity; a new disk code.</summary>
            Move = 100006,

            /// <summary>Copying an entity; a new disk code.</summary>
            Copy = 100007,

            /// <summary>Deleting an entity; a new disk code.</summary>
            Delete = 100008
        }
    }
}

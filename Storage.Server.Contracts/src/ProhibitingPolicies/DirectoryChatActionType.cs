using Storage.Server.Contracts.ProhibitingPolicies;

namespace Storage.Server.Contracts
{
    /// <summary>
    /// Disk actions that prohibiting policies name, as the link service asks for them; the values are the
    /// action codes the policy rules store (<see cref="ProhibitionActionTypes.Disk"/>).
    /// </summary>
    public enum DirectoryChatActionType
    {
        /// <summary>Opening (viewing) a file of another user.</summary>
        ReadYourFile = ProhibitionActionTypes.Disk.ViewEntity,

        /// <summary>Putting document protection on a file.</summary>
        ProtectFile = ProhibitionActionTypes.Disk.UseDocumentProtection
    }
}

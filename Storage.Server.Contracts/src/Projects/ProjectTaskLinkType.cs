/*
 * Task link kinds numbered 0 to 9 with Relates as zero; the names come in pairs such as Blocks and
 * BlockedBy.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectTaskLinkType
    {
		Relates = 0,
        BlockedBy = 1,
        Blocks = 2,
        Duplicates = 3,
		StartBlocksStart = 4,
		FinishBlocksFinish = 5,
		StartBlockedStart = 6,
		FinishBlockedFinish = 7,
		StartBlocksFinish = 8,
		FinishBlockedStart = 9
	}
}

/*
 * Holds one user's captured capacity values within a sprint snapshot, including an inclusion flag
 * and a reason code.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class SprintCapacitySnapshotMemberEntity
{
	public long SprintId { get; set; }

	public long UserId { get; set; }

	public bool IsIncluded { get; set; }

	public int Reason { get; set; }

	public int Allocation { get; set; }

	public decimal HoursPerDay { get; set; }
}

/*
 * Pairs a message id and a user id with a send time, a cancellation flag and a PlanSendEmailType.
 * It holds no logic.
 */
using System;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailTimeSentItem
{
    public long MessageId { get; set; }
    public long UserId { get; set; }
    public DateTime SendTime { get; set; }
    public bool IsCancelled { get; set; }
    public PlanSendEmailType Type { get; set; }
}

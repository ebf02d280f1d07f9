/*
 * Carries a message id, a user id, a SendTime and a PlanSendEmailType; this class is not sealed.
 */
namespace Storage.Server.Contracts.Messages;

public class PlanSendEmailMessage
{
    public long MessageId { get; set; }

    public long UserId { get; set; }

    public DateTime SendTime { get; set; }

    public PlanSendEmailType Type { get; set; }
}

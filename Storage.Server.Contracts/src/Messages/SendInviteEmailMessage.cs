/*
 * Adds no members to SendEmailMessage, so it shares the same fields and IsValid rule under its own
 * type.
 */
namespace Storage.Server.Contracts.Messages;

public sealed class SendInviteEmailMessage : SendEmailMessage
{
}

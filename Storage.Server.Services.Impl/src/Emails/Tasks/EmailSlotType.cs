/*
 * Kind of e-mail slot: none, user e-mail or customer e-mail.
 */
namespace Storage.Server.Services.Impl.Emails.Tasks;

public enum EmailSlotType
{
    None = 0,
    UserEmail = 1,
    CustomerEmail = 2
}

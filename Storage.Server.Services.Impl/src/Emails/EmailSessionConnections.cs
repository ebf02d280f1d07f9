/*
 * Bit flags, so Imap | Smtp gives 3 for a session that holds both connections.
 */
namespace Storage.Server.Services.Impl.Emails;

[Flags]
public enum EmailSessionConnections
{
    None = 0,
    Imap = 1,
    Smtp = 2
}

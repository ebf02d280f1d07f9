/*
 * Holds one chat member in short form, pairing a Jid with a numeric contact id and a name, and the
 * debugger shows all three.
 */
namespace Storage.Server.ChatServer.Services.Entities
{
    using System.Diagnostics;

    [DebuggerDisplay("Jid:{Jid}, ContactId:{ContactId}, Name:{Name}")]
    public sealed class ChatMemberShort
    {
        public string Jid { get; set; }
        public long ContactId { get; set; }
        public string Name { get; set; }
    }
}

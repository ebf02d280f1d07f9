/*
 * Sets the state of an owner's relation to a contact. State is a plain integer code.
 */
namespace Storage.Server.Services.Messages
{
    public sealed class UpdateRelationStateMessage
    {
        public long OwnerId { get; set; }
        public long RelationContactId { get; set; }
        public int State { get; set; }
    }
}

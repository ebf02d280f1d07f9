/*
 * Carries an id and the order value to set for it.
 */
namespace Storage.Server.Services.FlexibleTables.Entities
{
    public sealed class ChangeOrderFieldRequest
    {
        public long Id { get; set; }
        public long Order { get; set; }
    }
}

/*
 * One contact entry of a person, as a free-form value paired with a type string.
 */
namespace Storage.Server.Services.Entities
{
    public sealed class ContactMetaInfo
    {
        public string Value { get; set; }

        public string Type { get; set; }
    }
}

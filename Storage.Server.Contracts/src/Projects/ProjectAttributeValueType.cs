/*
 * Value kinds for project attributes, numbered upward from Int at 1, so FlexibleTable is 12.
 */
namespace Storage.Server.Contracts.Projects
{
    public enum ProjectAttributeValueType
    {
        Int = 1,
        Long,
        String,
        Double,
        Date,
        Array,
        Link,
        Select,
        Option,
        CheckBox,
        Secure,
        FlexibleTable
    }
}

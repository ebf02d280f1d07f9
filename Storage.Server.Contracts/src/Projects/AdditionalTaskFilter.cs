/*
 * One extra condition on a named task field: a comparison against a value, which can be negated.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class AdditionalTaskFilter
{
    public string? FieldName { get; set; }
    public TaskFilterCompare Compare { get; set; }
    public object? Value { get; set; }
    public bool Negate { get; set; }
}

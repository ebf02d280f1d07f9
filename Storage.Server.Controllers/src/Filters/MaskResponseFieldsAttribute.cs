namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Attribute instructing the filter to check the current user's privileges and mask response values.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class MaskResponseFieldsAttribute : Attribute
{
}

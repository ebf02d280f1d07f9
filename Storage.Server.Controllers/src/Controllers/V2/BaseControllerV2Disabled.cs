namespace Storage.Server.Controllers.Controllers.V2;

/// <summary>
/// Base of the v2 controllers kept from the earlier chat API (folder DoesNotUsed); they are
/// mapped and answer like the other v2 controllers.
/// </summary>
public class BaseControllerV2Disabled : BaseControllerV2
{
}

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

/// <summary>
/// Answer that carries the id of what was created or started.
/// </summary>
public sealed class IdResult<T>
{
    public IdResult(T id)
    {
        Id = id;
    }

    /// <summary>
    /// The id.
    /// </summary>
    public T Id { get; set; }
}

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Идентификатор созданной долгой задачи.
/// </summary>
public sealed class UserTaskResponseModel
{
    /// <summary>
    /// Идентификатор созданной пользовательской задачи.
    /// </summary>
    public long TaskId { get; set; }
}

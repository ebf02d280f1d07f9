/*
 * Response model carrying only the identifier of a user task.
 */
namespace Storage.Server.Controllers.Common
{
  public sealed class UserTaskResponseModel
  {
    public long TaskId { get; set; }
  }
}

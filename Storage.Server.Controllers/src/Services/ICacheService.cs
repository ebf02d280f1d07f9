/*
 * Interface with one void RemoveUser method taking a long user id.
 */
namespace Storage.Server.Controllers.Services;

public interface ICacheService
{
    void RemoveUser(long userId);
}

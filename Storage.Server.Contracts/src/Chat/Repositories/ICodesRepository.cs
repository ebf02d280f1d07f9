/*
 * Contract for storing a code for each device and login pair, reading it back and spending its
 * check attempts.
 */
namespace Storage.Server.Contracts.Chat.Repositories;

public interface ICodesRepository
{
    void Save(string deviceId, string login, string code);

    string GetByDevice(string deviceId, string login);

    string UseAttempt(string deviceId, string login, int maxAttempts, int maxLoginAttempts);
}

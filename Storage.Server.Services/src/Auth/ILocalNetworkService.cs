namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Сервис для обработки виртуальных сетей внутри локальной сети (ресурсы доступны только внутри)
    /// </summary>
    public interface ILocalNetworkService
    {
        /// <summary>
        /// Проверяем находится ли запрос в локальной сети
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        bool IsLocalNetwork(int customerId, string ip);
    }
}

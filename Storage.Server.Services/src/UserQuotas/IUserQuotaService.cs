using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.UserQuotas.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Services.UserQuotas
{
    /// <summary>
    /// Сервис квот
    /// </summary>
    public interface IUserQuotaService
    {
        /// <summary>
        /// Отфильтровать квоты
        /// </summary>
        /// <param name="customerIds">Клиенты для которых квота</param>
        /// <param name="count">Количество</param>
        /// <param name="offset">Сдвиг</param>
        /// <param name="query">Запрос</param>
        /// <param name="calcUsers">Расчитывать пользователей с этой квотой</param>
        /// <param name="sortBy">Сортировка</param>
        /// <param name="sortDirection">Направление сортировки</param>
        /// <param name="culture">Язык локализации</param>
        Task<IEnumerable<CounterContainer<UserQuota>>> GetQuotaFilterAsync(
            IEnumerable<int> customerIds,
            int count,
            int offset,
            string query,
            bool calcUsers = false,
            string sortBy = null,
            string sortDirection = null,
            string culture = null);

        /// <summary>
        /// Возвращает количество квот.
        /// </summary>
        /// <param name="customers">Клиент который ищет квоту</param>
        /// <param name="query">Запрос</param>
        Task<int> GetCountAsync(IEnumerable<int> customers, string query = "");

        /// <summary>
        /// Создает квоту
        /// </summary>
        UserQuota Add(UserQuota quota,
            long[] policyIds = null,
            List<long> fileGroupIds = null);

        /// <summary>
        /// Удаляет квоту
        /// </summary>
        void Delete(long id);

        /// <summary>
        /// Возвращает квоту по id
        /// </summary>
        UserQuota Get(long id, string culture = null);
        /// <summary>
        /// Обновляет квоту
        /// </summary>
        UserQuota Update(UserQuota quota,
            long[] policyIds = null,
            List<long> fileGroupIds = null);

        /// <summary>
        /// Возвращает метрики квот пользователя
        /// </summary>
        UserMetricsSummary GetUserMetrics(long userId, int customerId, string culture = null);

        /// <summary>
        /// Возвращает квоту по умолчанию которую необходимо применять для клиента
        /// </summary>
        UserQuota GetDefault(int customerId);

        /// <summary>
        /// Возвращает id для хранилища
        /// </summary>
        long? GetStorageId(User user);

        /// <summary>
        /// Рестарт миграции хранилища
        /// </summary>
        long RestartStorageMigration(long quotaId, long? userId = null);

        /// <summary>
        /// Устанавливает квоту для пользователя
        /// </summary>
        void SetUserQuota(long userId, long quotaId);

        /// <summary>
        /// Устанавливает связь для квоты с пользователем
        /// </summary>
        void SetUserQuotaRelation(long userId, long quotaId, bool update);

        /// <summary>
        /// Добавляет квоту клиента пользователю
        /// </summary>
        void SetDefaultCustomerQuota(long userId, int customerId);

        /// <summary>
        /// Возвращает информацию о квоте клиента
        /// </summary>
        CustomerQuotaInfo GetCustomerQuota(Customer customer, bool calcMetrics = true);

        /// <summary>
        /// Устанавливает размер квоты клиента
        /// </summary>
        void SetCustomerQuota(Customer customer, long quotaSize);

        /// <summary>
        /// Удаляет привязку квоты с пользователя
        /// </summary>
        void DeleteQuotaFromUser(long userId);

        /// <summary>
        /// Устанавливает квоту для роли
        /// </summary>
        void SetQuotaByRole(Role role, UserQuota quota, bool isQuotaDown);

        /// <summary>
        /// Проверка квот
        /// </summary>
        bool CheckUserQuotas(User user, out string message);
    }
}

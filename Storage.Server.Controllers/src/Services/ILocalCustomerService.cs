using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using User = Storage.Server.Contracts.Models.User;
using Storage.Server.Controllers.Models.Customer;
using Storage.Server.Controllers.Models.V2.Customers;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Dal.Projects.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for customer accounts and their directory sync. Every member takes the acting user,
    /// so checking access is left to the implementation and the caller does not need to do it
    /// first.
    /// </summary>
    public interface ILocalCustomerService
    {
        /// <summary>получить список</summary>
        /// <param name="request">запрос</param>
        /// <param name="user">пользователь</param>
        /// <returns>список</returns>
        object GetList(GetCustomersRequest request, User user);

        /// <summary>создать email</summary>
        /// <param name="user">пользователь</param>
        /// <param name="id">идентификатор</param>
        /// <returns>email</returns>
        Customer CreateEmails(User user, int? id = null);

        /// <summary>получить информацию о пользователе</summary>
        /// <param name="user">пользователь</param>
        /// <param name="id">идентификатор</param>
        /// <param name="extended">признак сокращенного ответа</param>
        /// <returns>данные о пользователе</returns>
        CustomerInfoModel GetInfo(User user, int id, bool extended = false);

        /// <summary>удалить</summary>
        /// <param name="id">идентификатор</param>
        /// <param name="user">пользователь</param>
        void Delete(int id, User user);

        /// <summary>обновить</summary>
        /// <param name="customer">Пользователь</param>
        /// <param name="user">пользователь</param>
        void Update(CustomerInfoModel customer, User user);

        /// <summary>добавить клиента</summary>
        /// <param name="customer">модель</param>
        /// <param name="user">пользователь</param>
        /// <returns>результат добавления</returns>
        CustomerInfoModel Add(CustomerInfoModel customer, User user);
   
        /// <summary>установить настройки</summary>
        /// <param name="settings">настройки</param>
        /// <param name="user">пользователь</param>
        /// <param name="apiContext">Контекст выполнения запроса</param>
        /// <returns>Результат добавления</returns>
        object SetSettings([FromBody] SetCustomerSettingsModel settings, User user,
            Contracts.Models.ApiContext apiContext);

        /// <summary>Запустить синхронизацию LDAP для записи</summary>
        long StartLdapSync(int customerId, User user);

        /// <summary>Получить историю запусков LDAP-синхронизации</summary>
        List<LdapSyncRunModel> GetLdapSyncHistory(int customerId, User user, int limit);
    }
}

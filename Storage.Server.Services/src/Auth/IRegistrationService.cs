using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using EntitiesCustomerInfoModel = Storage.Server.Contracts.Entities.CustomerInfoModel;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Сервис регистрации новых пользователей
    /// </summary>
    public interface IRegistrationService
    {
        /// <summary>
        /// Проверяет сообщение для регистрации
        /// </summary>
        /// <param name="context"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        bool CheckHash(Storage.Server.Contracts.Models.ApiContext context, string hash);

        /// <summary>
        /// Проверяет, есть ли возможность регистрации
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        bool CanRegister(Storage.Server.Contracts.Models.ApiContext context);

        /// <summary>
        /// Зарегистрировать компанию и пользователя
        /// </summary>
        /// <param name="customer"></param>
        /// <param name="context">Параметры подключения</param>
        /// <returns></returns>
        EntitiesCustomerInfoModel Register(EntitiesCustomerInfoModel customer, ApiContext context);
        /// <summary>
        /// Adds one user on an administrator's request.
        /// </summary>
        ChatUserShort AddUserByAdmin(AddAdminUserRequest request);
        /// <summary>
        /// Adds users in bulk and returns the users that were created.
        /// </summary>
        IReadOnlyCollection<User> AddNewUsersByAdmin(IReadOnlyCollection<AddAdminUserRequest> requests);
        
        /// <summary>
        /// Checks whether the customer may add another user.
        /// </summary>
        bool IsCanAddUser(int customerId);
    }
}

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Controllers.Models.V2.Profile;
using Storage.Server.Controllers.Models.V2.UserInfo;
using Storage.Server.Services.Impl.Profiles;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Contract for user profiles, avatars and safe bulk blocking or deletion of users. Each
    /// Get...Status call previews what the matching Safe... action would do.
    /// </summary>
    public interface ILocalProfileService
    {
        /// <summary>получить адрес сервера</summary>
        /// <param name="request">запрос</param>
        /// <returns>строка подключение к серверу облака</returns>
        string GetServerUrl(HttpRequest request);

        /// <summary>Получить список пользовательских фильтров по умолчанию</summary>
        Task<DefaultUserFiltersResponse> GetDefaultFiltersAsync(int count, User currentUser);

        /// <summary>проверить возможность удаления учетных записей</summary>
        /// <param name="request">модель</param>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns>результат</returns>
        List<UserDeleteStatus> GetSafeDeleteUsersStatus(SafeDeleteUsersResponse request, User currentUser);

        /// <summary>удалить учетные записи пользователей</summary>
        /// <param name="request">модель</param>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns>результат</returns>
        List<SafeDeleteUserTaskResult> SafeDeleteUsers(SafeDeleteUsersRequest request, User currentUser);

        /// <summary>проверить возможность блокировки учетных записей</summary>
        /// <param name="request">модель</param>
        /// <param name="currentUser">Текущий пользователь</param>
        /// <returns>результат</returns>
        List<UserBlockStatus> GetSafeBlockUsersStatus(SafeBlockUsersResponse request, User currentUser);

        /// <summary>заблокировать учетные запись</summary>
        /// <param name="request">запрос</param>
        /// <param name="currentUser">текущий пользолватель</param>
        /// <returns>список обработанных учетных записей</returns>
        List<long> SafeBlockUsers(SafeBlockUsersRequest request, User currentUser);

        /// <summary>получить список предопределенных фильтров</summary>
        /// <param name="request">request</param>
        /// <param name="currentUser">current user</param>
        /// <returns>список фильтров</returns>
        ProfileFiltersResponse GetFilters(FilterRequestCondition request, User currentUser);

        /// <summary>получить аватар пользователя</summary>
        /// <param name="id">идентификатор пользователя</param>
        /// <param name="type">тип аватара</param>
        /// <param name="numPhoto">порядковый номер</param>
        /// <param name="secure">хеш для цифровой подписи запроса</param>
        /// <param name="currentUser">текущий пользователь</param>
        /// <returns>тэг</returns>
        AvatarData GetAvatar(long id, AvatarType type, int numPhoto, string secure, User currentUser);

        /// <summary>создать пользовательский аватар</summary>
        /// <param name="file">идентификатор файла</param>
        /// <param name="context">http контекст</param>
        /// <param name="modelState">http состояние модели</param>
        /// <param name="currentUser">текущий пользователь</param>
        /// <returns>задача</returns>
        Task<UserTask> UploadAvatarAsync(FileModel file, HttpContext context, ModelStateDictionary modelState, User currentUser);

        /// <summary>Обновить профиль</summary>
        /// <param name="request">Profile user</param>
        /// <param name="context">Параметр строки</param>
        /// <param name="device">Параметр строки</param>
        /// <param name="currentUser">Текущий пользователь</param>
        void UpdateProfile(ProfileUser request, HttpContext context, Device device, User currentUser);

        /// <summary>удалить пользовательский аватар</summary>
        /// <param name="userId">идентификатор</param>
        /// <param name="currentUser">инициатор</param>
        void DeleteAvatar(long userId, User currentUser);

        /// <summary>добавление пользователя</summary>
        /// <param name="request">модель запроса</param>
        /// <param name="context">контекст веб запроса</param>
        /// <param name="currentUser">текущий пользователь</param>
        Task AddProfileAsync(FullUserInfoModel request, HttpContext context, User currentUser);
    }
}

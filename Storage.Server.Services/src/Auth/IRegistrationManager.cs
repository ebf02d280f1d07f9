using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Auth;

namespace Storage.Server.Services.Auth
{
    /// <summary>
    /// Registration, confirmation codes, password setup and sign-in flows.
    /// </summary>
    public interface IRegistrationManager
    {
        /// <summary>
        /// Контакты списка становятся контактами пользователя, которому принадлежит токен; false, если токен ничей
        /// </summary>
        bool UpdateContactList(UpdateContactListRequest request, string token);

        /// <summary>
        /// Регистрирует пользователя по коду подтверждения и запросу
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        ChatUserShort RegisterUser(CheckCodeRequest request);

        /// <summary>
        /// Добавляет пользователя по коду подтверждения и текущему пользователю
        /// </summary>
        /// <param name="request"></param>
        /// <param name="currentUser"></param>
        /// <returns></returns>
        ChatUserShort AddUser(CheckCodeRequest request, User currentUser);
        
        /// <summary>
        /// Добавляет пользователя по прямому запросу
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        AuthTokenEntity AddUser(AddUserRequest request);
        
        /// <summary>
        /// Отправляет код подтверждения регистрации/сброса пароля
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        string SendCode(SendCodeEntity request);

        /// <summary>
        /// Проверяет код подтверждения и регистрирует пользователя
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        AuthResponse CheckCode(CheckCodeRequest request);

        /// <summary>
        /// Checks the code and sets the user's password in the same call.
        /// </summary>
        AuthResponse CheckCodeWithSetUserPassword(CheckCodeWithSetUserPasswordRequest request);
        /// <summary>
        /// Returns ExpiredLink instead of Changed when the code's link is no longer valid.
        /// </summary>
        Entities.ChangePasswordStatus CheckCodeWithSetPasswordByUser(CheckCodeWithSetUserPasswordRequest request);
        /// <summary>
        /// Looks up password reset data for the code.
        /// </summary>
        ResetPasswordData CheckCodeSetPassword(string code);
        /// <summary>
        /// Issues new tokens from a refresh token.
        /// </summary>
        AuthResponse GetRefreshToken(RefreshTokenData request);
        /// <summary>
        /// Signs in with the given credentials and returns the auth response.
        /// </summary>
        AuthResponse Login(ILoginCredentials credentials);

        /// <summary>
        /// Аутентификация в системе при поступлении запроса на авторизацию с телефона
        /// </summary>
        /// <param name="credentials">Учетные данные</param>
        /// <returns></returns>
        AuthResponse MultiLogin(ILoginCredentials credentials);

        /// <summary>
        /// Multi-Login with full login context response (for compatibility mode with IeTokenOwner cookie)
        /// </summary>
        /// <param name="credentials">Login credentials</param>
        /// <returns>Full login result including User and Application</returns>
        Entities.MultiLoginResult MultiLoginWithContext(ILoginCredentials credentials);

        /// <summary>
        /// Регистрация пользователя на основе статического QR кода (JWT)
        /// </summary>
        /// <param name="contact">Модель контакта</param>
        /// <returns>Статус регистрации</returns>
        string Register(ContactQr contact);
    }
}

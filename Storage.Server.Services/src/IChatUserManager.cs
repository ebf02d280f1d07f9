/*
 * Contract for chat user accounts. It covers profile updates, email confirmation, email change
 * with undo, and password reset and confirmation by code. It also looks users up by token, login
 * or id.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services
{
    public interface IChatUserManager
    {
        bool UpdateProfile(UpdateProfileData request);

        /// <summary>
        /// Returns a string, while ConfirmEmailByForm returns a bool for the same inputs.
        /// </summary>
        string ConfirmEmail(string code, string serverUrl);

        bool ConfirmEmailByForm(string code, string serverUrl);

        void ChangeEmail(ChangeEmailEntity request);

        string ConfirmPassword(string code);

        void ResetPassword(User user, string server);

        User GetByToken(string token);

        User GetByLogin(string login);

        User Get(long id);

        string UndoChangeEmail(string code);

        void ConfirmUpdateUserProfileFromContact(long userId, bool approve);

        void ChangeAdditionalEmail(string email, User user);

        /// <summary>
        /// Imported contacts that hold the user in their own lists become approved by the contact list.
        /// </summary>
        void SetApprovedByContactList(User user);
    }
}

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Пост-коммитная публикация локальных изменений в федерацию.
    /// </summary>
    public interface IFederationChangeNotifier
    {
        /// <param name="userId">Идентификатор пользователя.</param>
        void UserSaved(long userId);
        /// <param name="userId">Идентификатор пользователя.</param>
        void UserUpdated(long userId); 
        /// <param name="userId">Идентификатор пользователя.</param>
        void UserDeleted(long userId);
        /// <param name="userId">Идентификатор пользователя.</param>
        void UserSecurityChanged(long userId);
        /// <param name="roleId">Идентификатор роли.</param>
        void RoleSaved(long roleId);
        /// <param name="roleId">Идентификатор роли.</param>
        void RoleUpdated(long roleId);
        /// <param name="roleId">Идентификатор роли.</param>
        void RoleDeleted(long roleId);
        /// <param name="customerId">Идентификатор организации (биллинга).</param>
        void CustomerSaved(long customerId);
        /// <param name="customerId">Идентификатор организации (биллинга).</param>
        void CustomerUpdated(long customerId);
        /// <param name="customerId">Идентификатор организации (биллинга).</param>
        void CustomerDeleted(long customerId);
        /// <param name="contactId">Идентификатор контакта.</param>
        void ContactSaved(long contactId);
        /// <param name="contactId">Идентификатор контакта.</param>
        void ContactUpdated(long contactId);
        /// <param name="contactId">Идентификатор контакта.</param>
        void ContactDeleted(long contactId);
    }
}

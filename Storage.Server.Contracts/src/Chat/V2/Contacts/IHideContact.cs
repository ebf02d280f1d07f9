using Storage.Server.Contracts.Chat.V2.Users;

namespace Storage.Server.Contracts.Chat.V2.Contacts
{
    /// <summary> Интерфейс для сущностей для которых можно производить операции по скрытию </summary>
    public interface IHideContact
    {
        /// <summary> Id контакта </summary>
        long Id { get; set; }
        /// <summary> Состояние скрытия профиля </summary>
        bool HiddenProfile { get; set; }
        /// <summary> Состояние привязки к пользователю </summary>
        int State { get; set; }
        /// <summary> Тип контакта </summary>
        UserType Type { get; set; }
        /// <summary>
        /// This holds bit flags from UserAccessTypes, so a single value may combine several
        /// settings.
        /// </summary>
        UserAccessTypes UserAccessType { get; set; }
        /// <summary> E-mail, телефон, должность и руководитель: поля, которые скрывает 004 ContactAccessService </summary>
        string Email { get; set; }
        string Phone { get; set; }
        string JobPosition { get; set; }
        string Manager { get; set; }
        /// <summary> Метод для скрытия контакта </summary>
        void Hide();

        /// <summary> Метод для скрытия своих контактов </summary>
        void HideFriendsOf();

        /// <summary> Метод для скрытия контактов организации </summary>
        void HideCompany();
    }
}

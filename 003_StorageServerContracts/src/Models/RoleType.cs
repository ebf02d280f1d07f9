namespace Storage.Server.Contracts.Models
{
    /// <summary>
    /// Тип пользователя (обычный, администратор, суперадминистратор)
    /// </summary>
    public enum RoleType
    {
        /// <summary> Обычный пользователь </summary>
        User = 0,

        /// <summary> Администратор </summary>
        Admin = 1,

        /// <summary> Суперадминистратор </summary>
        SuperUser = 2,

        /// <summary> Гость, недоступен для входа в админку </summary>
        Guest = 3,

        /// <summary>
        /// All, Support and the members after it have no summary. Their numbers continue in
        /// sequence after Guest.
        /// </summary>
        All = 4,

        Support = 5,

        /// <summary> Виртуальные пользователи, вроде Всех, Редакторов приложений, Всех группных почтовых ящиков и др. Не имеют Email. 
        /// Нельзя ряботать через Админку, так как не имеют Email</summary>
        Virtual = 6,
        /// <summary>
        /// Hidden, Calendar and MeetingRoom take 7 to 9.
        /// </summary>
        Hidden = 7,
        Calendar = 8,
        MeetingRoom = 9,
        /// <summary> Manager; the next free number after MeetingRoom </summary>
        Manager = 10

    }
}

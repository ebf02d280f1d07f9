namespace Storage.Server.Services.Settings.Entities.CustomerSetting
{
    /// <summary>
    /// Политика конфиденциальности для ответа GetEvents от внешних авторизованных пользователей.
    /// </summary>
    public enum ExchangePrivacyPolicy
    {
        /// <summary>Полный вывод мероприятия без изменений. Поведение по умолчанию.</summary>
        Full = 0,

        /// <summary>Скрыть тему/название мероприятия для приватности.</summary>
        MaskSubject = 1,

        /// <summary>Вывод мероприятия без организатора, участников и описания.</summary>
        BusyOnly = 2,
    }
}

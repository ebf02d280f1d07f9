#nullable enable


namespace Storage.Server.Services.Web;

/// <summary>
/// Прокси для сервиса авторизации на случай доступа к по token авторизации
/// </summary>
public interface IWebAuthServiceProxy
{
	/// <summary>
	/// Получение токена авторизации для сервиса по хосту хранилища
	/// </summary>
	/// <param name="info">Хост</param>
	/// <returns>Токен для доступа</returns>
	string GetAuthToken(WebHostInfo info);
	
	/// <summary>
	/// Инвалидировать токены доступа
	/// </summary>
	void Clear();

	/// <summary>
	/// Устанавливает тип токена. CustomerToken или UserToken
	/// </summary>
	/// <param name="info">Информация о сервере хранилища</param>
	void SwitchTokenScheme(WebHostInfo info);
	
	/// <summary>
	/// Сбросить схему защиты ( вернуться на ту, которая была до свитча).
	/// </summary>
	/// <param name="info">Информация о сервере хранилища</param>
	void ResetTokenScheme(WebHostInfo info);
}

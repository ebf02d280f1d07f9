using Storage.Server.Services.Entities;

namespace Storage.Server.Services;

/// <summary>
/// Сервис для валидации и санитайзинга пользовательского ввода
/// </summary>
public interface IXssProtectionService
{
    /// <summary>
    /// Проверяет значение на XSS паттерны
    /// </summary>
    /// <param name="fieldName">Имя поля для сообщения об ошибке</param>
    /// <param name="value">Значение для проверки</param>
    /// <returns>Результат валидации</returns>
    ValidationResult Validate(string fieldName, string value);
    
    /// <summary>
    /// Очищает значение от опасных HTML/скриптов
    /// Используется как defense-in-depth для полей, которые не прошли strict validation
    /// </summary>
    /// <param name="value">Значение для санитизации</param>
    /// <returns>Очищенное значение</returns>
    string Sanitize(string value);
}

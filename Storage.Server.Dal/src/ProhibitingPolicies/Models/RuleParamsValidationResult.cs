using System.Collections.Generic;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

/// <summary>
/// Результат проверки параметров правила запрета.
/// </summary>
public class RuleParamsValidationResult
{
    /// <summary>
    /// Признак успешной проверки.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Сообщения об ошибках проверки.
    /// </summary>
    public List<string> ErrorMessages { get; }

    /// <summary>
    /// Возвращает успешный результат проверки.
    /// </summary>
    public static RuleParamsValidationResult Successful()
    {
        // A successful result has ErrorMessages set to null, not an empty list, so callers must
        // check for null before reading it.
        return new RuleParamsValidationResult(true);
    }

    /// <summary>
    /// Возвращает неуспешный результат проверки с сообщениями об ошибках.
    /// </summary>
    /// <param name="errors">Сообщения об ошибках проверки.</param>
    public static RuleParamsValidationResult Unsuccessful(List<string> errors)
    {
        return new RuleParamsValidationResult(false, errors);
    }

    /// <summary>
    /// The constructor is private, so results come only from the two factory methods. That pairs
    /// IsValid with the error list, although IsValid still has a public setter.
    /// </summary>
    private RuleParamsValidationResult(bool isValid, List<string> errors = null)
    {
        IsValid = isValid;
        ErrorMessages = errors;
    }
}

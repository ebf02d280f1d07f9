/*
 * Enumerates the results of a password check: a rule a password can fail, from emptiness and
 * length through character classes. None is the zero value, so an uninitialised field reads as
 * None.
 */
using System.Numerics;

namespace Storage.Server.Services.Helpers;

public enum PasswordValidationFailedRule
{
    None,
    EmptyPassword,
    SecurityNotConfigured,
    LengthTooShort,
    LengthTooLong,
    ContainsWhitespace,
    ContainsControlCharacter,
    ContainsUnsupportedCharacter,
    ContainsForbiddenSpecialCharacter,
    MissingUpperCaseLetter,
    MissingLowerCaseLetter,
    MissingDigit,
    MissingSpecialCharacter
}

/*
 * Carries a password policy: an on/off flag, a minimum length and flags for the character classes
 * to use. It holds no logic.
 */
namespace Storage.Server.Services.Auth
{
    public sealed class ResetPasswordData
    {
        public bool IsActive { get; set; }
        public int MinLength { get; set; }
        public bool UseCapitalLetters { get; set; }
        public bool UseDigital { get; set; }
        public bool UseSpecialCharacters { get; set; }
        public bool UseLowLetter { get; set; }
        public bool UseAllowedSpecialCharacters { get; set; }
    }
}

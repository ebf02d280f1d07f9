namespace Storage.Server.Common.Helpers
{
    /// <summary>
    /// Result of <see cref="ValidatePasswordHelper.ValidatePassword"/>: the character rules the
    /// password breaks.
    /// </summary>
    public sealed class PasswordCharacterErrors
    {
        /// <summary>An upper case letter is required and missing.</summary>
        public bool IsCapitalError { get; set; }

        /// <summary>A digit is required and missing.</summary>
        public bool IsDigitalError { get; set; }

        /// <summary>A lower case letter is required and missing.</summary>
        public bool IsLowError { get; set; }
    }
}

using System;

namespace Storage.Server.Common.Validation
{
    /// <summary>
    /// Guards for method arguments; each throws an <see cref="ArgumentException"/> kind naming the
    /// argument.
    /// </summary>
    public static class ArgumentValidation
    {
        /// <exception cref="ArgumentNullException">The value is null.</exception>
        public static void ThrowIfNull(object value, string paramName)
        {
            if (value is null)
                throw new ArgumentNullException(paramName);
        }

        /// <exception cref="ArgumentNullException">The value is null.</exception>
        /// <exception cref="ArgumentException">The value is empty.</exception>
        public static void ThrowIfNullOrEmpty(string value, string paramName)
        {
            if (value is null)
                throw new ArgumentNullException(paramName);

            if (value.Length == 0)
                throw new ArgumentException("Value can not be empty", paramName);
        }

        /// <exception cref="ArgumentNullException">The value is null.</exception>
        /// <exception cref="ArgumentException">The value is empty or only white space.</exception>
        public static void ThrowIfNullOrWhiteSpace(string value, string paramName)
        {
            if (value is null)
                throw new ArgumentNullException(paramName);

            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("Value can not be empty or white space", paramName);
        }

        /// <exception cref="ArgumentOutOfRangeException">The value is zero or less.</exception>
        public static void ThrowIfZeroOrNegative(long value, string paramName)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must be greater than zero");
        }
    }
}

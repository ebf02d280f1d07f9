/*
 * Holds the fixed error codes for registration as public constants, so every caller sends and
 * compares the same spelling instead of repeating literals.
 */
namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Messages sent with registration errors; each is the name of the error, which the client
    /// localizes.
    /// </summary>
    public static class MessageResourceHelper
    {
        /// <summary>
        /// Each value repeats its constant's name character for character, so changing a value
        /// changes the text that leaves the server while code using the constant still compiles
        /// unchanged.
        /// </summary>
        public const string CustomerIsNotExists = "CustomerIsNotExists";

        public const string EmptyCustomer = "EmptyCustomer";

        public const string EmptyCustomerName = "EmptyCustomerName";

        public const string EmptyOrWhiteSpaceLogin = "EmptyOrWhiteSpaceLogin";

        public const string EmptyParameter = "EmptyParameter";

        public const string InputEmptyEmail = "InputEmptyEmail";

        public const string InvalidEmail = "InvalidEmail";

        public const string InvalidPassword = "InvalidPassword";

        public const string NoEqualsCustomers = "NoEqualsCustomers";

        public const string NotConfiguredCanRegisterCustomer = "NotConfiguredCanRegisterCustomer";

        public const string NotFoundEmailServer = "NotFoundEmailServer";

        public const string NotFoundQuota = "NotFoundQuota";

        public const string ObjectIsNotActive = "ObjectIsNotActive";

        public const string UserIsExists = "UserIsExists";
    }
}

namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Messages sent with profile errors: the name of the error, which the client localizes; the
    /// "already exists" ones are followed by the value that exists.
    /// </summary>
    public static class Txt
    {
        public const string CantCreateEmail = "CantCreateEmail";

        public const string CustomerIsNotExists = "CustomerIsNotExists";

        public const string EmptyOrWhiteSpaceLogin = "EmptyOrWhiteSpaceLogin";

        public const string EmptyParameter = "EmptyParameter";

        public const string InvalidPassword = "InvalidPassword";

        public const string NoEqualsCustomers = "NoEqualsCustomers";

        public const string NoPackInstance = "NoPackInstance";

        public const string NoRights = "NoRights";

        public const string NotConfiguredCustomersEmail = "NotConfiguredCustomersEmail";

        public const string NotFoundEmailServer = "NotFoundEmailServer";

        public const string NotFoundQuota = "NotFoundQuota";

        public const string SelectCustomer = "SelectCustomer";

        public const string TheUserDoesntExist = "TheUserDoesntExist";

        public const string UserIsNotExists = "UserIsNotExists";

        public const string UserAlreadyExistsEmail = "UserAlreadyExistsEmail: ";

        public const string UserAlreadyExistsLogin = "UserAlreadyExistsLogin: ";

        public const string UserAlreadyExistsPhone = "UserAlreadyExistsPhone: ";
    }
}

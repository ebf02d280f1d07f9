namespace Storage.Server.Common.Consts
{
    /// <summary>
    /// Messages sent with quota errors; each is the name of the error, which the client localizes.
    /// </summary>
    public static class ErrorsVoc
    {
        public const string ConflictingSummaryStorages = "ConflictingSummaryStorages";

        public const string CustomerQuotaSizeExceed = "CustomerQuotaSizeExceed";

        public const string NoPackInstance = "NoPackInstance";

        public const string NoRights = "NoRights";

        public const string NotFoundQuota = "NotFoundQuota";

        public const string ObjectNotFound = "ObjectNotFound";
    }
}

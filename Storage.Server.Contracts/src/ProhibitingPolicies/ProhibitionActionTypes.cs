/*
 * Integer action codes for prohibitions: unknown is 0 and generic create, read, update and delete
 * run from 1 to 4.
 */
namespace Storage.Server.Contracts.ProhibitingPolicies
{
    public static class ProhibitionActionTypes
    {
        public static class Disk
        {
            /// <summary>
            /// Disk codes start at 100001, far above the generic 0 to 4, so both sets fit one int
            /// without clashing.
            /// </summary>
            public const int ShareAccessRule = 100001;
            public const int CreateExternalLink = 100002;
            public const int UseDocumentProtection = 100003;
            public const int ViewEntity = 100004;
        }

        public const int Unknown = 0;
        public const int Create = 1;
        public const int Read = 2;
        public const int Update = 3;
        public const int Delete = 4;
    }
}

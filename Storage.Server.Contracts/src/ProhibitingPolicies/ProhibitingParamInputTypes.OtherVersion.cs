namespace Storage.Server.Contracts.ProhibitingPolicies
{
    /// <summary>
    /// Тип элемента управления на клиенте для задания параметра
    /// </summary>
    public enum ProhibitingParamInputTypes
    {
        /// <summary>
        /// 0 is the default when the client input type was not set.
        /// </summary>
        Unknown = 0,   
        Checkbox,
        Radio,
        Text,
        Number
    }

    /// <summary>
    /// Integer action codes. CRUD uses 1 to 4, and section-specific actions start at 100001 so they
    /// cannot clash with CRUD.
    /// </summary>
    public static class ProhibitionActionTypes
    {
        public const int Unknown = 0;
        public const int Create = 1;
        public const int Read = 2;
        public const int Update = 3;
        public const int Delete = 4;

        public static class Disk
        {
            /// <summary>
            /// Сокращенное название "access.sh"
            /// </summary>
            public const int ShareAccessRule = 100001;
        }
    }

}

namespace Storage.Server.Contracts.V2.Companies
{
    /// <summary>
    /// Undefined is zero and is the default. Members number implicitly from zero, so reordering
    /// changes any stored values.
    /// </summary>
    public enum EmployeeType
    {
        /// <summary>
        /// Неопределенный тип
        /// </summary>
        Undefined,

        /// <summary>
        /// Руководитель организации
        /// </summary>
        HeadOfTheOrganization,

        /// <summary>
        /// Заместитель руководителя
        /// </summary>
        DeputyHead,

        /// <summary>
        /// Сотрудник отдела кадров
        /// </summary>
        HumanResourcesDepartment,

        /// <summary>
        /// Начальник отдела
        /// </summary>
        DivisionHead,

        /// <summary>
        /// Сотрудник
        /// </summary>
        Employee
    }
}

namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Указывает условие сравнения параметров
    /// </summary>
    public enum TaskFilterCompare
    {
        /// <summary>
        /// Условие не определено
        /// </summary>
        None = 0,

        /// <summary>
        /// Равно
        /// </summary>
        Equal = 1,

        /// <summary>
        /// Строго больше
        /// </summary>
        MoreThan = 2,     
        
        /// <summary>
        /// Строго меньше
        /// </summary>
        LessThan = 4,  
       
        /// <summary>
        /// Больше или равно
        /// </summary>
        MoreOrEqual = MoreThan + Equal,  

        /// <summary>
        /// Меньше или равно
        /// </summary>
        LessOrEqual = LessThan + Equal,

        /// <summary>
        /// пустое поле
        /// </summary>
        IsEmpty = 8,

        /// <summary>
        /// Непустое поле
        /// </summary>
        IsNotEmpty = 16,

        /// <summary>
        /// Не равно
        /// </summary>
        NotEqual = 32
    }
}

namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Тип дополнительного атрибута проекта
    /// </summary>
    public enum ProjectAttributeType 
    {
        /// <summary>
        /// Тип не определен. Необходимо задать
        /// </summary>
        NotStated = 0,

        /// <summary>
        /// Текст
        /// </summary>
        Text = 1, 

        /// <summary>
        /// Гиперссылка
        /// </summary>
        Link = 2,

        /// <summary>
        /// Набор вариантов
        /// </summary>
        Variants = 4, 

        /// <summary>
        /// Коллекция объектов
        /// </summary>
        Collection = 8,

        /// <summary>
        /// Attribute bound to a project field. The code gives no value: the next free power of two, 16.
        /// </summary>
        Field = 16,

        /// <summary>
        /// Attribute bound to a flexible table: its Name holds the table id. The code gives no
        /// value: the next free power of two, 32.
        /// </summary>
        FlexibleField = 32,

        /// <summary>
        /// File attribute (GenericViewService leaves it out of view columns). No value in the code: the next free power of two, 64.
        /// </summary>
        File = 64,

        /// <summary>
        /// System (predefined) attribute of another version: 009 ImportProjectByJsonMessageHandler does not import it. A new value, the next free power of two, 128.
        /// </summary>
        Predefined = 128
    }

    /// <summary>
    /// Тип значения атрибута
    /// </summary>
    public enum ProjectAttributeValueType
    {
        /// <summary>
        /// целое число
        /// </summary>
        Int = 1,

        /// <summary>
        /// длинное целое
        /// </summary>
        Long = 2,

        /// <summary>
        /// строка
        /// </summary>
        String = 3,

        /// <summary>
        /// float
        /// </summary>
        Double = 4,

        /// <summary>
        /// дата.время
        /// </summary>
        Date = 5, 

        /// <summary>
        /// массив
        /// </summary>
        Array = 6,

        /// <summary>
        /// ссылка
        /// </summary>
        Link = 7,

        /// <summary>
        /// выбор одного
        /// </summary>
        Select = 8, 

        /// <summary>
        /// вариант
        /// </summary>
        Option = 9, 

        /// <summary>
        /// вкл/выкл
        /// </summary>
        CheckBox = 10,

        /// <summary>
        /// Secure читать может только менеджер
        /// </summary>
        Secure = 11,

        /// <summary>
        /// Динамическая таблица
        /// </summary>
        FlexibleTable = 12
    }

}

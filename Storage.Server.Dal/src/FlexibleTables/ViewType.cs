namespace Storage.Server.Dal.FlexibleTables;

/// <summary>Тип вьюхи таблицы</summary>
public enum ViewType
{
    /// <summary>
    /// Values are fixed, as they may be stored.
    /// </summary>
    OnPreview = 0,
    OnDetail = 1,
}

namespace Storage.Server.Services.Contacts;

/// <summary>
/// Описание условия для одного поля поиска.
/// </summary>
public sealed class SearchFieldCondition
{
    /// <summary>
    /// Поле, по которому задается условие.
    /// </summary>
    public SearchField Field { get; set; }

    /// <summary>
    /// Значение, по которому нужно искать.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Признак фразового условия.
    /// </summary>
    public bool AsPhrase { get; set; }
}

namespace Storage.Server.Services.Impl.LDap;

using System.Collections.Generic;

/// <summary>
/// Представляет модель атрибута LDAP с именем, значением и списком значений.
/// </summary>
public sealed class LdapAttributeModel
{
    /// <summary>
    /// Получает или задает имя атрибута LDAP.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Откуда взялся атрибут (если это алиас для другого атрибута).
    /// </summary>
    public string FromName { get; set; }

    /// <summary>
    /// Получает или задает значение атрибута LDAP.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Получает или задает список значений атрибута LDAP.
    /// </summary>
    public List<string> Values { get; set; }

    /// <summary>
    /// Найден ли параметр
    /// </summary>
    public bool Found { get; set; }

    /// <summary>
    /// Получает или задает Bytes данные атрибута LDAP.
    /// </summary>
    public byte[] BytesValue { get; set; }

    /// <inheritdoc />
    public override string ToString()
    {
        // Only Value is shortened, to its first 120 characters; null or whitespace values are
        // printed unchanged and Values and BytesValue are never printed.
        return $"Name:{Name}; Found:{Found}; FromName:{FromName}; Value:{(!string.IsNullOrWhiteSpace(Value) && Value.Length > 120 ? Value[..120] : Value)}";
    }
}

using System.Diagnostics.CodeAnalysis;

namespace Storage.Server.Contracts.Models;

/// <summary>
/// Контейнер для перечисления сущностей и их количества
/// </summary>
/// <typeparam name="T">тип сущностей</typeparam>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public sealed class CounterContainer<T> : CounterContainer
{
    /// <summary>
    /// Перечисление сущностей
    /// </summary>
    public T Entity { get; set; } = default!;
}

/// <summary>
/// Контейнер для хранения количества сущностей
/// </summary>
[SuppressMessage("Performance", "CA1812:Avoid uninstantiated internal classes", Justification = "Serialization/Deserialization types")]
public class CounterContainer
{
    /// <summary>
    /// Количество
    /// </summary>
    public int Count { get; set; }
}

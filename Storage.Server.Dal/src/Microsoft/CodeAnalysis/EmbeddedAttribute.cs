namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Специальный атрибут боризуемый разработчиками C#, чтобы компилятор включил вложенные атрибуты в сборку
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}

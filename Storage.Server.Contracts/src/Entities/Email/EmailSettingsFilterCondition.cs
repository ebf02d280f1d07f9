/*
 * One filter condition: a comparison type applied to a message field against Value or the list in
 * ArrayValues.
 */
namespace Storage.Server.Contracts.Entities.Email;

public sealed class EmailSettingsFilterCondition
{
    public string Value { get; set; }
    public string[] ArrayValues { get; set; }
    public EmailFilterCondition Type { get; set; }
    public EmailField Field { get; set; }

    public override string ToString()
    {
        // A null ArrayValues prints as "empty", while an empty array prints nothing after the
        // colon.
        string arrayValues = ArrayValues != null ? string.Join( ",", ArrayValues ) : "empty";
        return $"Type:{Type};Field:{Field};Value:{Value};ArrayValues:{arrayValues}";
    }
}

namespace Storage.Server.Controllers.Common;

/// <summary>
/// A boxed value answered in an object, under the name LocalAuthenticationService gives it (the
/// sign-out answers the outside provider's logout address in it: { value: "..." }).
/// </summary>
public sealed class ValueResponse<T>
{
    public ValueResponse(T value)
    {
        Value = value;
    }

    public T Value { get; set; }
}

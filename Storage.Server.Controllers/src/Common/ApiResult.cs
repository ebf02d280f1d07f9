namespace Storage.Server.Controllers.Common;

/// <summary>
/// A single value answered in an object, e.g. the 406 "prompt for the link password" answer of
/// LinkController ({ result: true }).
/// </summary>
public sealed class ApiResult<T>
{
    public ApiResult(T result)
    {
        Result = result;
    }

    public T Result { get; set; }
}

// Stand-in for the outside library TORTELIO.Dialogs.Service (dialogs-service HTTP API contracts); see the csproj.
namespace TORTELIO.Dialogs.Service.HttpApi;

/// <summary>Response envelope of the HTTP API: the answered value under "data".</summary>
public sealed class ApiDataResponse<T>
{
    public ApiDataResponse(T data)
    {
        Data = data;
    }

    public T Data { get; }
}

namespace Storage.Server.Controllers.Models.Response;

/// <summary>
/// Answer that carries a list of items in <see cref="Data"/>.
/// </summary>
public class DataListApiResponse<T>
{
    public DataListApiResponse(T data)
    {
        Data = data;
    }

    /// <summary>
    /// The items answered.
    /// </summary>
    public T Data { get; set; }
}

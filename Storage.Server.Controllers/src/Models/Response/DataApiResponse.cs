namespace Storage.Server.Controllers.Models.Response;

/// <summary>
/// Answer that carries one value in <see cref="Data"/>.
/// </summary>
public class DataApiResponse<T>
{
    public DataApiResponse(T data)
    {
        Data = data;
    }

    /// <summary>
    /// The value answered.
    /// </summary>
    public T Data { get; set; }
}

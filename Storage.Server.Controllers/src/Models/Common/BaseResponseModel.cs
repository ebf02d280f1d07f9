namespace Storage.Server.Controllers.Models.Common;

/// <summary>
/// Answer that carries its value in <see cref="Data"/>.
/// </summary>
public class BaseResponseModel<T>
{
    public BaseResponseModel(T data)
    {
        Data = data;
    }

    /// <summary>
    /// The value answered.
    /// </summary>
    public T Data { get; set; }
}

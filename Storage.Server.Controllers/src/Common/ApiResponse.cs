/*
 * Wraps an API result with its status for serialization. The status is kept both as the enum and
 * as its integer value, and each payload value is paired with the short name of its runtime type.
 */
using System.Collections;

using Storage.Server.Common.Consts;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// ApiResponse
/// </summary>
public sealed class ApiResponse
{
    public ApiResponse() : this(ApiStatusCode.Ok)
    {
    }

    public ApiResponse(ApiStatusCode status) : this(null, status)
    {
    }

    public ApiResponse(object result, ApiStatusCode status = ApiStatusCode.Ok)
    {
        Status = status;
        StatusCode = (int)status;

        // Arrays, lists and dictionaries are ICollection and become a list of wrapped items. A
        // string takes the single-value branch. Dictionary items are named "KeyValuePair" once the
        // "`2" suffix is cut off, and a null item gets a null name.
        if (result is ICollection)
        {
            var items = new List<object>();
            foreach (var item in (ICollection)result)
            {
                var itemType = item?.GetType();
                var itemName = itemType?.Name;
                if (itemType is { IsGenericType: true })
                {
                    itemName = itemName?.Split('`')[0];
                }

                items.Add(new { Item = itemName, Value = item });
            }

            Response = items;
        }
        else
        {
            Response = new {Item = result?.GetType().Name, Value = result};
        }
    }

    public ApiStatusCode Status { get; set; }

    /// <summary>
    /// Код статуса
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Полезная нагрузка
    /// </summary>
    public object? Response { get; set; }
}

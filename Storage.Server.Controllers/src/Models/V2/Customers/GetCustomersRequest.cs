using System.Collections.Generic;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.Customers
{
    /// <summary>
    /// Paged customer list; ForceCustomerId is always returned, even when SkipCustomers lists it.
    /// </summary>
    public sealed class GetCustomersRequest : BasePagedRequest
    {
        /// <summary>
        /// Идентификатор организации, который должен быть возвращен всегда (без учета skipCustomers). Соответствует идентификатору организации для основных списков, к которым обращается профиль пользователя.
        /// </summary>
        public int? ForceCustomerId { get; set; }
        
        /// <summary>
        /// Список идентификаторов организаций, который нужно убрать из возвращаемой выборки. Если элемент списка совпадает с idForce, то он остается в выборке, несмотря на наличие в списке skipCustomers
        /// </summary>
        public List<int> SkipCustomers { get; set; }
    }
}

/*
 * Serves a city name search at GET api/v1/Geo/City, passing the like text to
 * IGeoNamesRepository.Search and returning each match cut down to its Id and Name as a UserCity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Geo;
using System;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [Obsolete("Delete", true)]
    public class GeoController : BaseController
    {
        private readonly IGeoNamesRepository _geoNamesRepository;

        public GeoController(IGeoNamesRepository geoNamesRepository)
        {
            _geoNamesRepository = geoNamesRepository;
        }

        [HttpGet]
        [Route("City")]
        public IActionResult City(string like)
        {
            // Select is lazy, so the projection runs only when the result is serialized.
            var result = _geoNamesRepository.Search(like).Select(x => new UserCity
            {
                Id = x.Id,
                Name = x.Name,
            });

            return Ok(result);
        }
    }
}

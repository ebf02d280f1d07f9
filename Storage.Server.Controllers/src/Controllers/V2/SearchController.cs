/*
 * Serves contact search by GET and POST for authorized callers. Both actions pass a
 * SearchContactsServiceRequest with CurrentUserType forced to 9 to
 * ISearchContactsService.SearchContactData. The returned contacts go through Map, which keeps only
 * name, image and comment and returns indented JSON text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.SearchServices;
using Storage.Server.Services.SearchServices.Enitites;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Storage.Server.Controllers.Controllers.V2
{
    [Authorize]
    [Route("api/v2/[controller]")]
    public class SearchController : BaseControllerV2
    {
        private readonly ISearchContactsService _contactsService;

        public SearchController(
            ISearchContactsService contactsService
            )
        {
            _contactsService = contactsService;
        }

        [HttpGet]
        [Route("SearchContacts")]
        public IActionResult SearchContacts(string query)
        {
            // The user type is fixed at 9 here, so GET callers supply only the query text.
            var result = _contactsService.SearchContactData(new SearchContactsServiceRequest
            {
                Query = query,
                CurrentUserType = 9,
            });

            return Ok(Map(result));
        }

        /// <summary>
        /// Projects each contact to an anonymous object with FullName, ImageBase64 and Comment,
        /// dropping all other fields. It serializes the list itself, so the action returns this
        /// string instead of the objects.
        /// </summary>
        private static string Map(List<Contact> result)
        {
            var resultModel = new List<object>(result.Count);

            foreach (var item in result)
            {
                resultModel.Add(new
                {
                    item.FullName,
                    item.ImageBase64,
                    item.Comment
                });
            }

            return JsonConvert.SerializeObject(resultModel, Formatting.Indented);
        }


        [HttpPost]
        [Route("SearchContacts")]
        public IActionResult SearchContacts([FromBody] SearchContactsServiceRequest data)
        {
            // Any CurrentUserType sent in the body is overwritten with 9. A missing body skips
            // this and reaches the service as null.
            if (data != null)
                data.CurrentUserType = 9;

            var result = _contactsService.SearchContactData(data);
            return Ok(Map(result));
        }
    }
}

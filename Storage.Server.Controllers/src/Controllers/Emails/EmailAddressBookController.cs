/*
 * Lists, deletes and saves address-book entries for the signed-in user, always using
 * CurrentUser.Id as the owner, so a request only supplies entry ids and filters. Get reads the
 * repository first. Only when the repository returns nothing does it build entries from the
 * address-book service's links instead. Delete and Save wrap their single item in a list for the
 * repository's batch calls.
 */
using Microsoft.AspNetCore.Authorization;
using Storage.Server.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Controllers.Controllers.Emails
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class EmailAddressBookController : BaseController
    {
        private readonly IEmailAddressBookRepository _addressBookRepository;
        private readonly IAddressBookService _addressBookService;

        public EmailAddressBookController(
            IEmailAddressBookRepository addressBookRepository,
            IAddressBookService addressBookService)
        {
            _addressBookRepository = addressBookRepository;
            _addressBookService = addressBookService;
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(string like = null)
        {
            var owner = CurrentUser;
            var result = _addressBookRepository.Get(owner.Id, like);
            // When the stored book has no match, up to 500 links matching the same like filter are
            // fetched. These rows are only returned and are never passed to Save.
            if (!result.FastAny())
            {
                var links = _addressBookService.GetLinks(new AddressBookRequestData
                {
                    Like = like,
                    Count = 500,
                    User = owner
                });
                // Links with a null or whitespace Email are dropped. Each remaining link becomes
                // an entry whose Address is the full name in double quotes followed by the email
                // in angle brackets. Its Id is the link id, not a stored address-book id.
                result = links.Where(c => !string.IsNullOrWhiteSpace(c.Email))
                    .Select(l => new EmailAddressBook { Address = $"\"{l.GetFullName()}\" <{l.Email}>", Id = l.Id, OwnerId = owner.Id })
                    .ToList();
            }

            return Ok(result);
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long id)
        {
            // The caller's id is passed with the single entry id. Ok is returned without checking
            // whether anything was removed.
            _addressBookRepository.Delete(new List<long> { id }, CurrentUser.Id);
            return Ok();
        }

        [HttpPost]
        [Route("Save")]
        public IActionResult Save([FromBody] EmailAddressBook item)
        {
            if (item == null)
            {
                return BadRequest();
            }

            // Overwrites any OwnerId sent in the body, so an entry is always saved under the
            // caller.
            item.OwnerId = CurrentUser.Id;
            _addressBookRepository.Save(new List<EmailAddressBook>() { item });
            return Ok(item);
        }
    }
}

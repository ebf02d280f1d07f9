/*
 * Manages the calling user's email labels: listing them, deleting one, saving a batch, and
 * reordering. Every action is scoped by CurrentUser.Id, so a user reads and changes only labels
 * under their own id.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.Emails;

[Authorize]
[Route("api/v1/[controller]")]
public class EmailLabelsController : BaseController
{
    private readonly IEmailLabelRepository _emailLabelRepository;

    public EmailLabelsController(IEmailLabelRepository emailLabelRepository)
    {
        _emailLabelRepository = emailLabelRepository;
    }

    [HttpGet]
    [Route("")]
    public IActionResult Get()
    {
        var items = _emailLabelRepository.Get(CurrentUser.Id);
        return Ok(items);
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete(long id)
    {
        _emailLabelRepository.Delete(id, CurrentUser.Id);
        return Ok();
    }

    [HttpPost]
    [Route("")]
    public IActionResult Save([FromBody] List<EmailLabel> items)
    {
        foreach (var emailLabel in items)
        {
            // The owner is overwritten with the caller before saving, so any OwnerId sent in the
            // body is ignored.
            emailLabel.OwnerId = CurrentUser.Id;
        }

        _emailLabelRepository.Save(items);
        return Ok(items);
    }

    [HttpPut]
    [Route("SetOrders")]
    public IActionResult SetOrders([FromBody] List<ItemOrder> labelOrderMapping)
    {
        // Entries for labels the caller doesn't own are dropped. For example, with owned ids
        // {1,2}, the mapping [(1,5),(3,7),(2,9)] becomes ids [1,2] and orders [5,9].
        var ownedIds = _emailLabelRepository.Get(CurrentUser.Id).Select(x => x.Id).ToHashSet();
        var ownedMapping = labelOrderMapping.Where(x => ownedIds.Contains(x.Id)).ToList();
        // ids and orders come from the same filtered list, so the order at each index belongs to
        // the id at that same index.
        var ids = ownedMapping.Select(x => x.Id).ToArray();
        var orders = ownedMapping.Select(x => x.Order).ToArray();
        _emailLabelRepository.SetLabelsOrder(ids, orders);
        return Ok();
    }
}

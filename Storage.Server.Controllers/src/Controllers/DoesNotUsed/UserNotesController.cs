/*
 * Reads and writes a free-text note tied to a user id through v2 Get and Update endpoints. Both
 * first check that the user exists and answer 400 when not. Get then returns the stored note text,
 * or an empty string when there is none. Update continues only when the caller is that user or an
 * admin for that user's customer, and then replaces the note with the posted text.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Controllers.Models.V2.UserNotes;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserNotes;
using Storage.Server.Dal.UserNotes.Entities;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v2/[controller]")]
public class UserNotesController : BaseControllerV2Disabled
{
    private readonly IUserNotesRepository _userNotesRepository;
    private readonly IUserRepository _userRepository;

    public UserNotesController(IUserNotesRepository userNotesRepository, IUserRepository userRepository)
    {
        _userNotesRepository = userNotesRepository;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Текст заметки о контакте
    /// </summary>
    [HttpGet]
    [Route("Get")]
    public IActionResult Get([FromQuery] long userId)
    {
        var user = _userRepository.Get(userId);
        if (user == null)
        {
            return BadRequest();
        }

        // A missing note record and a null Note both yield an empty string, so the client never
        // receives null.
        var note = _userNotesRepository.Get(userId)?.Note ?? string.Empty;
        return Ok(note);
    }

    /// <summary>
    /// Изменение заметки.
    /// Только сам пользователь может поменять текст заметки о нем.
    /// Либо пользователь, о котором пишут.
    /// </summary>
    [HttpPost]
    [Route("Update")]
    public IActionResult Update([FromBody] UpdateNoteRequest request)
    {
        var user = _userRepository.Get(request.UserId);
        if (user == null)
        {
            return BadRequest();
        }

        // Example: caller 5 editing user 7 passes only if the caller is an admin for user 7's
        // CustomerId; otherwise AccessDeniedException is thrown.
        if (request.UserId != CurrentUser.Id && !CurrentUser.IsAdmin(user.CustomerId))
        {
            throw new AccessDeniedException("Forbidden");
        }

        _userNotesRepository.Update(new UserNote
        {
            UserId = request.UserId,
            Note = request.Note,
        });

        return Ok();
    }
}

/*
 * Holds a chat id and a code for confirmation. Required makes a null or empty Code fail model
 * validation.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class TelegramConfirmRequest
{
    [Required]
	public long ChatId { get; set; }

    [Required]
	public string Code { get; set; }
}

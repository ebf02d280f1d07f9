/*
 * An empty request type that carries no fields.
 */
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Dal.Settings;

public sealed class FeedbackRequest
{
}

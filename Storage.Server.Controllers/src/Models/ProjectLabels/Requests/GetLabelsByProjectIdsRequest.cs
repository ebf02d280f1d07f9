/*
 * Project ids whose labels are requested, plus an IgnoreSettings switch that defaults to false.
 */
namespace Storage.Server.Controllers.Models.ProjectLabels.Requests;

public sealed class GetLabelsByProjectIdsRequest
{
    public long[]? ProjectIds { get; set; }

    public bool IgnoreSettings { get; set; }
}

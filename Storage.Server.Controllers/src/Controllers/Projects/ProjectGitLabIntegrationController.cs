/*
 * Exposes HTTP endpoints under api/v1/ProjectGitLabIntegration that configure a project's GitLab
 * integration, passing each call to the injected service along with CurrentUser. Get, Save and
 * RegenerateSecret send the model the service returns through WithPath, which fills in the webhook
 * addresses before it is serialized. Delete and GetDeliveries return the service result unchanged,
 * without those paths.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Entities;

namespace Storage.Server.Controllers.Controllers.Projects;

[Route("api/v1/[controller]")]
[Authorize]
public sealed class ProjectGitLabIntegrationController : BaseController2
{
    /// <summary>
    /// Ends in a slash because WithPath appends the integration's Id to it.
    /// </summary>
    private const string WebhookPathTemplate = "/api/v1/GitLabWebhook/webhook/";
    /// <summary>
    /// Fixed address with no id segment, given unchanged to every model.
    /// </summary>
    private const string RepositoryWebhookPath = "/api/v1/GitLabWebhook/webhook";

    private readonly IProjectGitLabIntegrationService _service;

    public ProjectGitLabIntegrationController(IProjectGitLabIntegrationService service)
    {
        _service = service;
    }

    [HttpGet]
    [Route("")]
    public IActionResult Get([FromQuery] long projectId)
    {
        return Ok(WithPath(_service.Get(projectId, CurrentUser)));
    }

    [HttpPut]
    [Route("")]
    public IActionResult Save([FromBody] ProjectGitLabIntegrationModel request)
    {
        return Ok(WithPath(_service.Save(request, CurrentUser)));
    }

    [HttpPost]
    [Route("RegenerateSecret")]
    public IActionResult RegenerateSecret([FromQuery] long projectId)
    {
        return Ok(WithPath(_service.RegenerateSecret(projectId, CurrentUser)));
    }

    [HttpDelete]
    [Route("")]
    public IActionResult Delete([FromQuery] long projectId)
    {
        _service.Delete(projectId, CurrentUser);
        return Ok();
    }

    [HttpGet]
    [Route("Deliveries")]
    public IActionResult GetDeliveries([FromQuery] long projectId)
    {
        return Ok(_service.GetDeliveries(projectId, CurrentUser));
    }

    private static ProjectGitLabIntegrationModel WithPath(ProjectGitLabIntegrationModel model)
    {
        // A null model from the service passes through as is, so no paths are set on it.
        if (model != null)
        {
            // For example, Id 42 gives "/api/v1/GitLabWebhook/webhook/42".
            model.WebhookPath = WebhookPathTemplate + model.Id;
            model.RepositoryWebhookPath = RepositoryWebhookPath;
        }

        return model;
    }
}

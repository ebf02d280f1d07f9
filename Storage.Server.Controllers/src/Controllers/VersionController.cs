/*
 * Returns, to any caller without authentication, the name and version of the assembly that holds
 * this controller, plus a fixed EntityType string.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;

namespace Storage.Server.Controllers.Controllers;

[Route("api/v1/[controller]")]
public class VersionController : Common.BaseController
{
    #region public

    /// <summary>
    /// Get version
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    public IActionResult Get()
    {
        // GetExecutingAssembly resolves to the controllers assembly, not the host's entry
        // assembly.
        var name = Assembly.GetExecutingAssembly().GetName();
        var v = name.Version;
        return Ok(new {Version = v, name.Name, EntityType = "R7-Office"});
    }

    #endregion    
}

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using R7.Dialogs.Service.Models;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Answers an error of the dialogs service with its own HTTP status and message, as
/// { "message": ... }; other exceptions go on to the error handling middleware.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class DialogsExceptionFilterAttribute : ExceptionFilterAttribute
{
    public override void OnException(ExceptionContext context)
    {
        if (context.Exception is DialogsServiceException exception)
        {
            context.Result = new ObjectResult(new { message = exception.Message }) { StatusCode = exception.StatusCode };
            context.ExceptionHandled = true;
        }
    }
}

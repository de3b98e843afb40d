/*
 * Base for the remote API controllers: problem-details error helpers and one shared paging clamp.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelvaZo.Remote.Server.Controllers;

public abstract class RemoteApiControllerBase : ControllerBase
{
    protected ObjectResult NotFoundProblem(string detail) => Problem(detail, statusCode: StatusCodes.Status404NotFound, title: "Resource not found", type: "not-found");
    protected ObjectResult BadRequestProblem(string detail) => Problem(detail, statusCode: StatusCodes.Status400BadRequest, title: "Bad request", type: "bad-request");
    /// <summary>
    /// Null or non-positive values become page 1 and size 50; pageSize 800 is capped to 500.
    /// </summary>
    protected static (int Page, int PageSize) NormalizePaging(int? page, int? pageSize) => ((page is null || page < 1) ? 1 : page.Value, pageSize is null || pageSize < 1 ? 50 : Math.Min(pageSize.Value, 500));
}

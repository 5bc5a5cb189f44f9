/*
 * Base for API controllers, each routed as api/ plus its controller name. It gives access to
 * MediatR and turns Result and ServiceResponse objects into HTTP replies.
 */
using Application.Core;
using Application.InternalServices;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class BaseApiController : ControllerBase
    {
        private IMediator _mediator;

        /// <summary>
        /// Resolved from the request's services on first use, then kept for the life of the
        /// controller instance.
        /// </summary>
        protected IMediator Mediator => _mediator ??= HttpContext.RequestServices.GetService<IMediator>();

        protected ActionResult HandleResult<T>(Result<T> result)
        {
            // Order matters: a success with a null value becomes 404 rather than 200, as for an
            // unknown profile, and any failure becomes 400 with its Error text.
            if (result == null) return NotFound();
            if (result.IsSuccess && result.Value != null) return Ok(result.Value);
            if (result.IsSuccess && result.Value == null) return NotFound();
            return BadRequest(result.Error);
        }

        protected ActionResult HandleResponse(ServiceResponse response)
        {
            if (response.IsSuccess) return Ok(response.Message);
            return BadRequest(response.Error);
        }
    }
}

// Stand-in for the framework package GALREVAN.Framework.ApiUtils, which no registry serves:
// the controller base, the response wrappers and a request helper that stands in for the sign-in service.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public T Data { get; set; }
        public string Message { get; set; }
    }

    public interface IResponseList
    {
    }

    public class ResponseList<T> : IResponseList
    {
        public List<T> Data { get; set; }
    }

    public class ResponsePagination<T> : ResponseList<T>
    {
        public int Page { get; set; }
        public int Size { get; set; }
        public int Total { get; set; }
    }
}

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public class Actor
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
    }

    public interface IHttpRequestHelper
    {
        Actor GetActor(HttpRequest request);
        Guid? GetApplicationId(HttpRequest request);
    }

    // No token is checked: the caller is whoever the X-User-Id header names.
    public class HttpRequestHelper : IHttpRequestHelper
    {
        public Actor GetActor(HttpRequest request)
        {
            if (!Guid.TryParse(request.Headers["X-User-Id"], out var userId))
            {
                return null;
            }

            Guid.TryParse(request.Headers["X-Application-Id"], out var applicationId);
            return new Actor { UserId = userId, ApplicationId = applicationId };
        }

        public Guid? GetApplicationId(HttpRequest request)
        {
            return Guid.TryParse(request.Query["applicationId"], out var applicationId) ? applicationId : null;
        }
    }
}

namespace GALREVAN.Framework.ApiUtils.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        protected async Task<IActionResult> ExecuteFunction<T>(Func<Actor, Guid?, Task<T>> function)
        {
            var actor = _httpRequestHelper.GetActor(Request);
            if (actor == null)
            {
                return Unauthorized();
            }

            try
            {
                var result = await function(actor, _httpRequestHelper.GetApplicationId(Request));
                return result is IResponseList ? Ok(result) : Ok(new ResponseObject<T> { Data = result });
            }
            catch (ArgumentException ex)
            {
                return BadRequest(new ResponseObject<T> { Message = ex.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Request failed");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }
    }
}

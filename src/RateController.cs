/*
 * Exposes rating data over HTTP through two controllers that shape the inputs and leave the work
 * to services. Each action wraps its body in the inherited ExecuteFunction, which calls back with
 * the acting user and an optional application id and builds the response from what the callback
 * returns. Most actions resolve the application as the supplied id or, when that is null, the
 * actor's own. They then pass route values, bodies and query parameters to the rating, rate
 * details or rate summary services. Where a route value and a body field overlap, the route value
 * wins. RateController serves the versioned rates routes, and RateObsoletedController keeps older
 * equivalents, most of them marked obsolete.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Communication.Business;
using GALREVAN.Communication.Entities;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.RatingService.Business;
using GALREVAN.RatingService.Models;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.RatingService.Apis
{
    /// <summary>
    /// Both route templates point to the same actions, so a request to v1.0/rates/{id} and one to
    /// api/v1.0/rates/{id} are handled identically.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/rates")]
    [Route("api/v{api-version:apiVersion}/rates")]
    [ApiController]
    public class RateController : ApiControllerBase
    {
        /// <summary>
        /// The services are injected once per controller and only read afterwards; every action
        /// delegates its data access to one of them.
        /// </summary>
        private readonly IRatingService _ratingService;
        private readonly IRateDetailsService _rateDetailsService;
        private readonly IRateSummaryService _rateSummaryService;

        /// <summary>
        /// The request helper and logger are not kept here but passed to ApiControllerBase, which
        /// ExecuteFunction relies on.
        /// </summary>
        public RateController(
            IRatingService ratingService,
            IRateDetailsService rateDetailsService,
            IRateSummaryService rateSummaryService,
            IHttpRequestHelper httpRequestHelper,
            ILogger<RateController> logger) : base(httpRequestHelper, logger)
        {
            _rateDetailsService = rateDetailsService;
            _rateSummaryService = rateSummaryService;
            _ratingService = ratingService;
        }

        [HttpGet("{id}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetById(Guid id)
        {
            // The lookup takes the id alone; neither the actor nor the application id is passed to
            // FindAsync.
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var result = await _rateDetailsService.FindAsync(id);
                return result;
            });
        }

        [HttpPut("{id}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Update(Guid id, [FromBody] RateDetailEntity model)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                // The route id is written over any Id sent in the body, so a body with a different
                // Id still updates the record named in the URL.
                model.Id = id;
                // A non-null application id from ExecuteFunction takes priority; only when it is
                // null does the actor's ApplicationId apply.
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _rateDetailsService.SaveAsync(applicationIdentity, actor.UserId, model);
                return result;
            });
        }

        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Patch(Guid id, [FromBody] RateDetailRequestModel model)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                // The record is loaded first so that fields absent from the body keep their stored
                // values when it is saved again.
                var rateDetail = await _rateDetailsService.FindAsync(id);

                if (rateDetail == null)
                {
                    // A missing record stops the patch before any save is attempted.
                    throw new ArgumentException("RateDetailNotFound");
                }

                // A null or all-zero ObjectId counts as not sent, so the stored ObjectId stays
                // unchanged.
                if (model.ObjectId != null && model.ObjectId != Guid.Empty)
                {
                    rateDetail.ObjectId = model.ObjectId.Value;
                }

                // An empty or whitespace-only ObjectType is treated as absent rather than clearing
                // the stored type.
                if (!string.IsNullOrWhiteSpace(model.ObjectType))
                {
                    rateDetail.ObjectType = model.ObjectType;
                }

                // For example, a body of {"ratePoint":4} changes only RatePoint, and ObjectId and
                // ObjectType pass through from the loaded record.
                if (model.RatePoint.HasValue)
                {
                    rateDetail.RatePoint = model.RatePoint.Value;
                }

                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _rateDetailsService.SaveAsync(applicationIdentity, actor.UserId, rateDetail);
                return result;
            });
        }

        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Delete(Guid id)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                // Deletion here is by record id only, unlike DeleteByObjectId, which also passes
                // the application and the user.
                var result = await _rateDetailsService.DeleteAsync(id);
                return result;
            });
        }

        [HttpGet("by-object/{objectId}")]
        [ProducesResponseType(typeof(ResponseObject<RatingSummaryResponseModel>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRateByObjectId(Guid objectId)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // Goes to the rating service rather than the details service and returns a summary
                // model for one object within the resolved application.
                var result = await _ratingService.FindAsync(applicationIdentity, objectId);
                return result;
            });
        }

        [HttpPost("by-object/{objectId}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Save(Guid objectId, [FromBody] RateDetailRequestModel model)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // The route objectId replaces any ObjectId in the body before the request model
                // reaches the rating service, which also receives the whole actor.
                model.ObjectId = objectId;
                var result = await _ratingService.SaveAsync(applicationIdentity, model, actor);
                return result;
            });
        }

        [HttpGet("by-object/{objectId}/by-user")]
        [ProducesResponseType(typeof(ResponseObject<RatingDetailResponseModel>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRateByUserId(Guid objectId)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // Adding actor.UserId narrows the lookup to the caller's own rating of the object.
                var result = await _ratingService.FindAsync(applicationIdentity, objectId, actor.UserId);
                return result;
            });
        }



        /// <summary>
        /// Identical in behaviour to GetRateByObjectIds below; only the route differs, and the
        /// attribute points callers to the filter route.
        /// </summary>
        [HttpPost("by-objects")]
        [Obsolete("Use api /rates/by-objects/filter instead.")]
        [ProducesResponseType(typeof(ResponseList<RatingSummaryResponseModel>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRateByObjectIds2([FromBody] List<Guid> objectIds)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _ratingService.ListAsync(applicationIdentity, objectIds);
                return result;
            });
        }

        [HttpPost("by-objects/filter")]
        [ProducesResponseType(typeof(ResponseList<RatingSummaryResponseModel>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRateByObjectIds([FromBody] List<Guid> objectIds)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _ratingService.ListAsync(applicationIdentity, objectIds);
                return result;
            });
        }

        [HttpGet("by-object")]
        [ProducesResponseType(typeof(ResponsePagination<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetAll([FromQuery] Guid? objectId,
             [FromQuery] int page = 1,
             [FromQuery] int size = 20,
             [FromQuery] string sort = "",
             [FromQuery] string filter = "{ }")
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // The filter query string is parsed as JSON with Newtonsoft; the default "{ }"
                // yields an empty model, and a literal null falls back to a new one.
                var requestModel = Newtonsoft.Json.JsonConvert.DeserializeObject<RateDetailQueryModel>(filter) ?? new RateDetailQueryModel();

                // These assignments run after parsing, so query parameters replace any paging or
                // sort values inside filter: with filter {"PageSize":50} and no size, PageSize
                // ends as 20.
                requestModel.Sort = sort;
                requestModel.PageSize = size;
                requestModel.CurrentPage = page;
                // Assigned even when null, so omitting objectId clears any ObjectId that the
                // filter JSON set.
                requestModel.ObjectId = objectId;

                var result = await  _ratingService.GetAllRatingDetailAsync(applicationIdentity, requestModel);
                return result;
            });
        }

        [HttpDelete("by-object/{objectId}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public virtual async Task<IActionResult> DeleteByObjectId(Guid objectId)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;

                // The delete is scoped by application, object and the caller's user id, all passed
                // to the details service.
                var result = await _rateDetailsService.DeleteAsync(applicationIdentity, objectId, actor.UserId);


                return result;
            });
        }
    }

    /// <summary>
    /// Carries no route attributes of its own, so how these actions are reached depends on routing
    /// set up outside this class; it mirrors RateController's single-record actions and adds
    /// filtered listing and a summary lookup.
    /// </summary>
    public class RateObsoletedController : ApiControllerBase
    {
        private readonly IRatingService _ratingService;
        private readonly IRateDetailsService _rateDetailsService;
        private readonly IRateSummaryService _rateSummaryService;

        public RateObsoletedController(
            IRatingService ratingService,
            IRateDetailsService rateDetailsService,
            IRateSummaryService rateSummaryService,
            IHttpRequestHelper httpRequestHelper,
            ILogger<RateObsoletedController> logger) : base(httpRequestHelper, logger)
        {
            _rateDetailsService = rateDetailsService;
            _rateSummaryService = rateSummaryService;
            _ratingService = ratingService;
        }
        [HttpGet]
        [ProducesResponseType(typeof(ResponsePagination<RateDetailEntity>), StatusCodes.Status200OK)]
        [Obsolete]
        public async Task<IActionResult> GetFilterAsync(
            [FromQuery] Guid? objectId,
            [FromQuery] Guid? userId,
            [FromQuery] int page = 1,
            [FromQuery] int size = 20,
            [FromQuery] string sort = "",
            [FromQuery] string filter = "{ }")
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // Parses with System.Text.Json under default options, where property names match
                // case-sensitively, unlike the Newtonsoft parse in RateController.GetAll.
                var requestModel = System.Text.Json.JsonSerializer.Deserialize<RateDetailQueryModel>(filter) ?? new RateDetailQueryModel();
                requestModel.PageSize = size;
                requestModel.CurrentPage = page;
                requestModel.Sort = sort;
                // Unlike GetAll, a null or all-zero objectId leaves any ObjectId from the filter
                // JSON in place; for example, filter {"ObjectId":"…"} with no objectId query still
                // filters by that object.
                if (objectId != null && objectId != Guid.Empty)
                {
                    requestModel.ObjectId = objectId;
                }

                // The same rule applies to userId, which lets a caller filter on another user's
                // ratings by query or by filter JSON.
                if (userId != null && userId != Guid.Empty)
                {
                    requestModel.UserId = userId;
                }

                // Listing goes to the details service's GetAllAsync rather than the rating service
                // used by RateController.GetAll.
                var result = await _rateDetailsService.GetAllAsync(applicationIdentity, requestModel);
                return result;
            });
        }

        [HttpGet("{id}")]
        [Obsolete]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetById(Guid id)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var result = await _rateDetailsService.FindAsync(id);
                return result;
            });
        }

        [HttpPut("{id}")]
        [Obsolete]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Update(Guid id, [FromBody] RateDetailEntity model)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                // As in RateController.Update, the route id overrides the body's Id before the
                // save.
                model.Id = id;
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _rateDetailsService.SaveAsync(applicationIdentity, actor.UserId, model);
                return result;
            });
        }

        [HttpPatch("{id}")]
        [Obsolete]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Patch(Guid id, [FromBody] RateDetailRequestModel model)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                // Same partial-update rules as RateController.Patch: load, throw when missing,
                // copy only the fields that were supplied, then save.
                var rateDetail = await _rateDetailsService.FindAsync(id);

                if (rateDetail == null)
                {
                    throw new ArgumentException("RateDetailNotFound");
                }

                if (model.ObjectId != null && model.ObjectId != Guid.Empty)
                {
                    rateDetail.ObjectId = model.ObjectId.Value;
                }

                if (!string.IsNullOrWhiteSpace(model.ObjectType))
                {
                    rateDetail.ObjectType = model.ObjectType;
                }

                if (model.RatePoint.HasValue)
                {
                    rateDetail.RatePoint = model.RatePoint.Value;
                }

                var applicationIdentity = applicationId ?? actor.ApplicationId;
                var result = await _rateDetailsService.SaveAsync(applicationIdentity, actor.UserId, rateDetail);
                return result;
            });
        }

        /// <summary>
        /// Deletes by record id alone, the same as RateController.Delete.
        /// </summary>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(ResponseObject<RateDetailEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> Delete(Guid id)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var result = await _rateDetailsService.DeleteAsync(id);
                return result;
            });
        }

        [HttpGet("by-object/{objectId}/summary")]
        [Obsolete]
        [ProducesResponseType(typeof(ResponseObject<RateSummaryEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetRateSummaryByObjectId(Guid objectId)
        {
            return await ExecuteFunction(async (actor, applicationId) =>
            {
                var applicationIdentity = applicationId ?? actor.ApplicationId;
                // Reads the stored summary entity for the object from the summary service, scoped
                // to the resolved application.
                var result = await _rateSummaryService.FindByObjectIdAsync(applicationIdentity, objectId);
                return result;
            });
        }
    }
}

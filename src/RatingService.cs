/*
 * This is the business layer behind the rating endpoints. It turns stored details and summaries
 * into response models. It keeps one rating per user per object by looking up the caller's row
 * before each save. Lookups by object and user go through FindDetailAsync, which reuses the paged
 * query with a page of one row. Lists are built from one summary query per object id.
 */
using GALREVAN.Communication.Business;
using GALREVAN.Communication.Entities;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.RatingService.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.RatingService.Business
{
    public interface IRatingService
    {
        Task<RatingSummaryResponseModel> FindAsync(Guid applicationId, Guid objectId);
        Task<RatingDetailResponseModel> FindAsync(Guid applicationId, Guid objectId, Guid userId);
        Task<RateDetailEntity> SaveAsync(Guid applicationId, RateDetailRequestModel model, Actor actor);
        Task<ResponseList<RatingSummaryResponseModel>> ListAsync(Guid applicationId, List<Guid> objectIds);
        Task<ResponsePagination<RateDetailEntity>> GetAllRatingDetailAsync(Guid applicationId, RateDetailQueryModel model);
    }

    public class RatingService : IRatingService
    {
        private readonly IRateDetailsService _rateDetailsService;
        private readonly IRateSummaryService _rateSummaryService;

        public RatingService(IRateDetailsService rateDetailsService, IRateSummaryService rateSummaryService)
        {
            _rateDetailsService = rateDetailsService;
            _rateSummaryService = rateSummaryService;
        }

        public async Task<RatingSummaryResponseModel> FindAsync(Guid applicationId, Guid objectId)
        {
            var summary = await _rateSummaryService.FindByObjectIdAsync(applicationId, objectId);
            return new RatingSummaryResponseModel { ObjectId = summary.ObjectId, Count = summary.Count, Average = summary.Average };
        }

        public async Task<RatingDetailResponseModel> FindAsync(Guid applicationId, Guid objectId, Guid userId)
        {
            var detail = await FindDetailAsync(applicationId, objectId, userId);
            // A user who has not rated the object gets null rather than an empty model.
            return detail == null ? null : new RatingDetailResponseModel { ObjectId = detail.ObjectId, ObjectType = detail.ObjectType, RatePoint = detail.RatePoint };
        }

        public async Task<RateDetailEntity> SaveAsync(Guid applicationId, RateDetailRequestModel model, Actor actor)
        {
            // The caller's existing row for this object is reused, so saving 4 and then 2 leaves
            // one row holding 2. Otherwise a new row gets a fresh Id. ObjectId.Value throws when
            // ObjectId is missing.
            var detail = await FindDetailAsync(applicationId, model.ObjectId.Value, actor.UserId)
                ?? new RateDetailEntity { Id = Guid.NewGuid(), ObjectId = model.ObjectId.Value };
            // Null request fields keep the stored values. For a new row this means a null
            // ObjectType and a RatePoint of 0.
            detail.ObjectType = model.ObjectType ?? detail.ObjectType;
            detail.RatePoint = model.RatePoint ?? detail.RatePoint;
            return await _rateDetailsService.SaveAsync(applicationId, actor.UserId, detail);
        }

        public async Task<ResponseList<RatingSummaryResponseModel>> ListAsync(Guid applicationId, List<Guid> objectIds)
        {
            var list = new ResponseList<RatingSummaryResponseModel> { Data = new List<RatingSummaryResponseModel>() };
            // Summaries are awaited one after another, so Data follows the order of objectIds,
            // duplicates included. An empty id list gives empty Data.
            foreach (var objectId in objectIds)
            {
                list.Data.Add(await FindAsync(applicationId, objectId));
            }

            return list;
        }

        public async Task<ResponsePagination<RateDetailEntity>> GetAllRatingDetailAsync(Guid applicationId, RateDetailQueryModel model)
        {
            return await _rateDetailsService.GetAllAsync(applicationId, model);
        }

        private async Task<RateDetailEntity> FindDetailAsync(Guid applicationId, Guid objectId, Guid userId)
        {
            // No sort is given, so when several rows match, the database decides which one comes
            // first.
            var query = new RateDetailQueryModel { ObjectId = objectId, UserId = userId, PageSize = 1, CurrentPage = 1 };
            var result = await _rateDetailsService.GetAllAsync(applicationId, query);
            return result.Data.FirstOrDefault();
        }
    }
}

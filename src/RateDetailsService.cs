/*
 * These are the data-access stores over RateDetails. One saves, finds, deletes and pages
 * individual ratings, always limited to one application id. The other reduces one object's ratings
 * to a count and an average. RatingService sits on top of both and chains them. It finds a user's
 * row through GetAllAsync and then writes it back through SaveAsync.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Communication.Entities;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.RatingService.Models;

using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace GALREVAN.Communication.Business
{
    public interface IRateDetailsService
    {
        Task<RateDetailEntity> FindAsync(Guid id);
        Task<RateDetailEntity> SaveAsync(Guid applicationId, Guid userId, RateDetailEntity entity);
        Task<RateDetailEntity> DeleteAsync(Guid id);
        Task<RateDetailEntity> DeleteAsync(Guid applicationId, Guid objectId, Guid userId);
        Task<ResponsePagination<RateDetailEntity>> GetAllAsync(Guid applicationId, RateDetailQueryModel model);
    }

    public interface IRateSummaryService
    {
        Task<RateSummaryEntity> FindByObjectIdAsync(Guid applicationId, Guid objectId);
    }

    public class RateDetailsService : IRateDetailsService
    {
        private readonly RatingDbContext _context;

        public RateDetailsService(RatingDbContext context)
        {
            _context = context;
        }

        public async Task<RateDetailEntity> FindAsync(Guid id)
        {
            return await _context.RateDetails.FindAsync(id);
        }

        public async Task<RateDetailEntity> SaveAsync(Guid applicationId, Guid userId, RateDetailEntity entity)
        {
            // The application and user passed in always overwrite whatever the entity carried.
            entity.ApplicationId = applicationId;
            entity.UserId = userId;
            // An Id that is already stored means Update, which marks every column as modified. An
            // unknown Id means Add, so the caller chooses the key.
            if (await _context.RateDetails.AnyAsync(x => x.Id == entity.Id))
            {
                _context.Update(entity);
            }
            else
            {
                _context.Add(entity);
            }

            await _context.SaveChangesAsync();
            return entity;
        }

        public async Task<RateDetailEntity> DeleteAsync(Guid id)
        {
            // FindAsync returns the tracked copy without a query when the context already holds
            // it. A missing id gives null and saves nothing.
            var entity = await FindAsync(id);
            if (entity != null)
            {
                _context.Remove(entity);
                await _context.SaveChangesAsync();
            }

            return entity;
        }

        public async Task<RateDetailEntity> DeleteAsync(Guid applicationId, Guid objectId, Guid userId)
        {
            // Only the first row matching the application, object and user is removed. It is
            // deleted by Id through the other overload.
            var entity = await _context.RateDetails.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ObjectId == objectId && x.UserId == userId);
            return entity == null ? null : await DeleteAsync(entity.Id);
        }

        public async Task<ResponsePagination<RateDetailEntity>> GetAllAsync(Guid applicationId, RateDetailQueryModel model)
        {
            // Rows of other applications are never visible, whatever the other filters are.
            var query = _context.RateDetails.Where(x => x.ApplicationId == applicationId);
            if (model.ObjectId.HasValue)
            {
                query = query.Where(x => x.ObjectId == model.ObjectId.Value);
            }

            if (model.UserId.HasValue)
            {
                query = query.Where(x => x.UserId == model.UserId.Value);
            }

            var sort = model.Sort ?? "";
            // All leading '-' signs are dropped and the rest is matched to a property ignoring
            // case. For example, "-ratePoint" finds RatePoint and gives descending order. An empty
            // or unknown name matches nothing and leaves the order to the database.
            var property = typeof(RateDetailEntity).GetProperty(sort.TrimStart('-'), BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
            {
                // EF.Property with the matched name lets the column be chosen at run time while
                // the query still translates to SQL.
                query = sort.StartsWith("-")
                    ? query.OrderByDescending(x => EF.Property<object>(x, property.Name))
                    : query.OrderBy(x => EF.Property<object>(x, property.Name));
            }

            // Total counts every filtered row before paging. Pages start at 1. For example, page 2
            // of size 1 skips one row and takes one.
            var total = await query.CountAsync();
            var data = await query.Skip((model.CurrentPage - 1) * model.PageSize).Take(model.PageSize).ToListAsync();
            return new ResponsePagination<RateDetailEntity> { Data = data, Page = model.CurrentPage, Size = model.PageSize, Total = total };
        }
    }

    public class RateSummaryService : IRateSummaryService
    {
        private readonly RatingDbContext _context;

        public RateSummaryService(RatingDbContext context)
        {
            _context = context;
        }

        public async Task<RateSummaryEntity> FindByObjectIdAsync(Guid applicationId, Guid objectId)
        {
            var points = await _context.RateDetails
                .Where(x => x.ApplicationId == applicationId && x.ObjectId == objectId)
                .Select(x => x.RatePoint)
                .ToListAsync();
            // Points 4 and 1 give Count 2 and Average 2.5. With no rows the average is 0, because
            // Average on an empty list throws.
            return new RateSummaryEntity { ObjectId = objectId, Count = points.Count, Average = points.Count == 0 ? 0 : points.Average() };
        }
    }
}

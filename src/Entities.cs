/*
 * Defines the stored rating row, a per-object summary and the EF Core context, whose only set,
 * RateDetails, holds the rating rows.
 */
using Microsoft.EntityFrameworkCore;

using System;

namespace GALREVAN.Communication.Entities
{
    public class RateDetailEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectType { get; set; }
        public int RatePoint { get; set; }
        public Guid UserId { get; set; }
    }

    /// <summary>
    /// This is not a set in the context: RateSummaryService builds it in memory from one object's
    /// RatePoint values.
    /// </summary>
    public class RateSummaryEntity
    {
        public Guid ObjectId { get; set; }
        public int Count { get; set; }
        public double Average { get; set; }
    }

    public class RatingDbContext : DbContext
    {
        public RatingDbContext(DbContextOptions<RatingDbContext> options) : base(options)
        {
        }

        public DbSet<RateDetailEntity> RateDetails { get; set; }
    }
}

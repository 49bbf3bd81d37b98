/*
 * These are the request and response shapes of the rating API, which RatingService maps to and
 * from the stored entities.
 */
using System;

namespace GALREVAN.RatingService.Models
{
    public class RateDetailRequestModel
    {
        /// <summary>
        /// These fields are nullable so that a save can omit them: RatingService.SaveAsync keeps
        /// the stored ObjectType and RatePoint when they are null, but reads ObjectId.Value
        /// directly.
        /// </summary>
        public Guid? ObjectId { get; set; }
        public string ObjectType { get; set; }
        public int? RatePoint { get; set; }
    }

    public class RateDetailQueryModel
    {
        public Guid? ObjectId { get; set; }
        public Guid? UserId { get; set; }
        public string Sort { get; set; }
        public int PageSize { get; set; }
        public int CurrentPage { get; set; }
    }

    public class RatingSummaryResponseModel
    {
        public Guid ObjectId { get; set; }
        public int Count { get; set; }
        public double Average { get; set; }
    }

    public class RatingDetailResponseModel
    {
        public Guid ObjectId { get; set; }
        public string ObjectType { get; set; }
        public int RatePoint { get; set; }
    }
}

/*
 * Builds review results in memory without any storage. CreateReviewAsync copies the request into a
 * new Pending review, and GetReviewAsync and ListReviewsAsync return fixed literal reviews.
 * UpdateReviewAsync and ModerateReviewAsync both start from GetReviewAsync and change only the
 * returned object. Each GetReviewAsync call builds a new instance, so an update or moderation does
 * not show up in a later read of the same id.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Customers;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Biz.Customers;

public class ReviewRatingService
{
    public ReviewRatingService(ILogger<ReviewRatingService> logger)
    {
    }

    /// <summary>
    /// Create a review
    /// </summary>
    public async Task<ReviewResponse> CreateReviewAsync(CreateReviewRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // Every new review starts as Pending with no helpful votes. The customer name is a fixed
        // literal and is not looked up from customerId.
        return await Task.FromResult(new ReviewResponse
        {
            Id = DbObjectId.NewId(),
            EntityId = request.EntityId,
            Type = request.Type,
            CustomerId = customerId,
            CustomerName = "John Doe",
            Rating = request.Rating,
            Title = request.Title,
            Comment = request.Comment,
            Images = request.Images,
            Status = ReviewStatus.Pending,
            HelpfulCount = 0,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Get a review
    /// </summary>
    public async Task<ReviewResponse> GetReviewAsync(DbObjectId reviewId, DbObjectId merchantId)
    {
        return await Task.FromResult(new ReviewResponse
        {
            Id = reviewId,
            EntityId = DbObjectId.NewId(),
            Type = ReviewType.Product,
            CustomerId = DbObjectId.NewId(),
            CustomerName = "Jane Smith",
            Rating = 5,
            Title = "Excellent Product!",
            Comment = "Love it! Highly recommended.",
            Status = ReviewStatus.Approved,
            HelpfulCount = 42,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-7)
        });
    }

    /// <summary>
    /// List reviews
    /// </summary>
    public async Task<(List<ReviewResponse>, int)> ListReviewsAsync(ListReviewsRequest request, DbObjectId merchantId)
    {
        var reviews = new List<ReviewResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                EntityId = DbObjectId.NewId(),
                Type = ReviewType.Product,
                CustomerName = "Alice",
                Rating = 5,
                Title = "Great!",
                Comment = "Loved it",
                Status = ReviewStatus.Approved,
                CreatedOnUtc = DateTime.UtcNow.AddDays(-3)
            },
            new()
            {
                Id = DbObjectId.NewId(),
                EntityId = DbObjectId.NewId(),
                Type = ReviewType.Product,
                CustomerName = "Bob",
                Rating = 4,
                Title = "Good",
                Comment = "Nice product",
                Status = ReviewStatus.Approved,
                CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
            }
        };

        // Both listed reviews are Approved, and the count is the list size, 2.
        return await Task.FromResult((reviews, reviews.Count));
    }

    /// <summary>
    /// Update a review
    /// </summary>
    public async Task<ReviewResponse> UpdateReviewAsync(DbObjectId reviewId, UpdateReviewRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        // Each field is applied only when the request carries a value, so null leaves the value as
        // read. UpdatedOnUtc is set even when no field changes.
        var review = await GetReviewAsync(reviewId, merchantId);

        if (request.Rating != null)
        {
            review.Rating = request.Rating.Value;
        }

        if (request.Title != null)
        {
            review.Title = request.Title;
        }

        if (request.Comment != null)
        {
            review.Comment = request.Comment;
        }

        review.UpdatedOnUtc = DateTime.UtcNow;
        return review;
    }

    public async Task<ReviewResponse> ModerateReviewAsync(DbObjectId reviewId, ModerateReviewRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var review = await GetReviewAsync(reviewId, merchantId);
        // The requested status is copied as given, with no check of the review's current status,
        // so moderation can move a review to any status, including back to Pending.
        review.Status = request.Status;
        review.UpdatedOnUtc = DateTime.UtcNow;
        return review;
    }
}

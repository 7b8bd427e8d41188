/*
 * Manages a merchant's social media posts and connected accounts, stores them through
 * SocialMediaRepository, and returns responses built by the two private mapping methods. Each
 * lookup passes the merchant id along with the record id. When the repository finds nothing, the
 * method returns null instead of throwing. Posts start as Draft and may be submitted to
 * PendingApproval. From there they are approved back to Draft or Scheduled, or rejected, and they
 * are published from Draft or Scheduled. UpdatePostAsync refuses the Published, PendingApproval
 * and Rejected statuses, so those are reached only through the workflow methods. Invalid
 * transitions throw InvalidOperationException.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Data.Repositories.Biz.Marketing;

namespace TorroZo.Services.Biz.Marketing;

public class SocialMediaService : IOEliteService
{
    private readonly SocialMediaRepository _repository;

    public SocialMediaService(SocialMediaRepository repository)
    {
        _repository = repository;
    }

    // Post Management
    public async Task<SocialMediaPostResponse> CreatePostAsync(
        DbObjectId merchantId,
        DbObjectId userId,
        CreateSocialMediaPostRequest request)
    {
        // A new post is always Draft with ApprovalStatus None, even when it requires approval;
        // approval starts only through SubmitForApprovalAsync. A null MediaUrls list becomes
        // empty.
        var post = new SocialMediaPost
        {
            OwnerMerchantId = merchantId,
            CreatedByUserId = userId,
            Content = request.Content,
            MediaUrls = request.MediaUrls ?? [],
            Platforms = request.Platforms,
            ScheduledPublishUtc = request.ScheduledPublishUtc,
            CampaignId = request.CampaignId,
            RequiresApproval = request.RequiresApproval,
            IsRecurring = request.IsRecurring,
            RecurrencePattern = request.RecurrencePattern,
            RecurrenceEndUtc = request.RecurrenceEndUtc,
            Status = PostStatus.Draft,
            ApprovalStatus = ApprovalStatus.None
        };

        var created = await _repository.CreatePostAsync(post);
        return MapPostToResponse(created);
    }

    public async Task<PagedSocialMediaPostsResult> ListPostsAsync(
        DbObjectId merchantId,
        ListSocialMediaPostsRequest request)
    {
        // Filtering and paging happen in the repository. The result echoes the request's Page and
        // PageSize, and it maps each post with MapPostToResponse.
        var (posts, totalCount) = await _repository.ListPostsAsync(
            merchantId,
            request.Status,
            request.Platform,
            request.CampaignId,
            request.Page,
            request.PageSize);

        return new PagedSocialMediaPostsResult
        {
            Items = [.. posts.Select(MapPostToResponse)],
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    public async Task<SocialMediaPostResponse> GetPostByIdAsync(DbObjectId id, DbObjectId merchantId)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        // Null means the repository found no post for this id and merchant.
        return post != null ? MapPostToResponse(post) : null;
    }

    public async Task<SocialMediaPostResponse> UpdatePostAsync(
        DbObjectId id,
        DbObjectId merchantId,
        UpdateSocialMediaPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
            return null;

        // Publishing and the approval states are set only through their own workflow methods
        if (request.Status is PostStatus.Published or PostStatus.PendingApproval or PostStatus.Rejected)
            throw new InvalidOperationException($"Cannot set post status to {request.Status.Value} through an update");

        // A post that is already published keeps its status, but its content, media, platforms and
        // schedule can still be edited below.
        if (request.Status != null && post.Status == PostStatus.Published)
            throw new InvalidOperationException("Cannot change status of a published post through an update");

        if (request.Content != null) post.Content = request.Content;
        if (request.MediaUrls != null) post.MediaUrls = request.MediaUrls;
        // Editing the content or media of an approved post drops its approval to None, while its
        // Status is kept. An approved Scheduled post whose Content changes then fails
        // PublishPostAsync's approval check. It also cannot be resubmitted until an update sets it
        // back to Draft.
        if (post.RequiresApproval && post.ApprovalStatus == ApprovalStatus.Approved && (request.Content != null || request.MediaUrls != null))
            post.ApprovalStatus = ApprovalStatus.None;
        if (request.Platforms != null) post.Platforms = request.Platforms;
        if (request.ScheduledPublishUtc != null) post.ScheduledPublishUtc = request.ScheduledPublishUtc;
        // Status is applied last, after the checks above. This also lets a PendingApproval or
        // Rejected post be set back to Draft, with its ApprovalStatus left as it was.
        if (request.Status != null) post.Status = request.Status.Value;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<bool> DeletePostAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _repository.DeletePostAsync(id, merchantId);
    }

    public async Task<SocialMediaPostResponse> PublishPostAsync(
        DbObjectId id,
        DbObjectId merchantId,
        PublishPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
            return null;

        // Check approval
        if (post.RequiresApproval && post.ApprovalStatus != ApprovalStatus.Approved)
            throw new InvalidOperationException("Post must be approved before publishing");

        // Check status
        if (post.Status != PostStatus.Scheduled && post.Status != PostStatus.Draft)
            throw new InvalidOperationException($"Cannot publish post in {post.Status} status");

        // Publishing only changes the stored status and timestamp; nothing else is called here.
        post.Status = PostStatus.Published;
        post.PublishedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    // Approval Workflow
    public async Task<SocialMediaPostResponse> SubmitForApprovalAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        SubmitForApprovalRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
            return null;

        // Only a Draft post that requires approval can be submitted, so a rejected post must first
        // be set back to Draft through UpdatePostAsync.
        if (post.Status != PostStatus.Draft)
            throw new InvalidOperationException($"Can only submit draft posts for approval. Current status: {post.Status}");

        if (!post.RequiresApproval)
            throw new InvalidOperationException("Post does not require approval");

        post.Status = PostStatus.PendingApproval;
        post.ApprovalStatus = ApprovalStatus.Pending;
        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<SocialMediaPostResponse> ApprovePostAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        ApprovePostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
            return null;

        // Both fields are checked because they are stored separately, and UpdatePostAsync can
        // change Status without touching ApprovalStatus.
        if (post.Status != PostStatus.PendingApproval)
            throw new InvalidOperationException($"Can only approve posts in pending approval status. Current status: {post.Status}");

        if (post.ApprovalStatus != ApprovalStatus.Pending)
            throw new InvalidOperationException($"Post approval status must be pending. Current: {post.ApprovalStatus}");

        post.ApprovalStatus = ApprovalStatus.Approved;
        post.ApprovedByUserId = userId;
        post.ApprovedOnUtc = DateTime.UtcNow;
        
        // If scheduled, keep scheduled status; otherwise set to draft for publishing
        if (post.ScheduledPublishUtc.HasValue)
            post.Status = PostStatus.Scheduled;
        else
            post.Status = PostStatus.Draft;

        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    public async Task<SocialMediaPostResponse> RejectPostAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        RejectPostRequest request)
    {
        var post = await _repository.GetPostByIdAsync(id, merchantId);
        if (post == null)
            return null;

        if (post.Status != PostStatus.PendingApproval)
            throw new InvalidOperationException($"Can only reject posts in pending approval status. Current status: {post.Status}");

        if (post.ApprovalStatus != ApprovalStatus.Pending)
            throw new InvalidOperationException($"Post approval status must be pending. Current: {post.ApprovalStatus}");

        // Status and ApprovalStatus both become Rejected. A later submit after resetting to Draft
        // sets ApprovalStatus back to Pending.
        post.Status = PostStatus.Rejected;
        post.ApprovalStatus = ApprovalStatus.Rejected;
        post.RejectedByUserId = userId;
        post.RejectedOnUtc = DateTime.UtcNow;
        post.RejectionReason = request.Reason;
        post.UpdatedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdatePostAsync(post);
        return MapPostToResponse(updated);
    }

    // Social Account Management
    public async Task<SocialMediaAccountResponse> ConnectAccountAsync(
        DbObjectId merchantId,
        ConnectSocialAccountRequest request)
    {
        // New accounts are marked connected, and their token expiry is fixed at 60 days after
        // connection.
        var account = new SocialMediaAccount
        {
            OwnerMerchantId = merchantId,
            Platform = request.Platform,
            AccountName = request.AccountName,
            AccountHandle = request.AccountHandle,
            AccessToken = request.AccessToken,
            IsConnected = true,
            TokenExpiresUtc = DateTime.UtcNow.AddDays(60)
        };

        var created = await _repository.CreateAccountAsync(account);
        return MapAccountToResponse(created);
    }

    public async Task<List<SocialMediaAccountResponse>> GetAccountsAsync(DbObjectId merchantId)
    {
        var accounts = await _repository.GetAccountsAsync(merchantId);
        // Each stored account is mapped with MapAccountToResponse.
        return [.. accounts.Select(MapAccountToResponse)];
    }

    public async Task<bool> DisconnectAccountAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _repository.DisconnectAccountAsync(id, merchantId);
    }

    // Mapping methods
    private SocialMediaPostResponse MapPostToResponse(SocialMediaPost post)
    {
        // Ids become strings, and a null ApprovedByUserId stays null through the null-conditional
        // call. CampaignId, RejectedByUserId and RejectedOnUtc are not carried into the response.
        return new SocialMediaPostResponse
        {
            Id = post.Id.ToString(),
            Content = post.Content,
            MediaUrls = post.MediaUrls,
            Platforms = post.Platforms,
            Status = post.Status,
            ScheduledPublishUtc = post.ScheduledPublishUtc,
            PublishedOnUtc = post.PublishedOnUtc,
            PlatformPostIds = post.PlatformPostIds,
            Metrics = post.Metrics,
            RequiresApproval = post.RequiresApproval,
            ApprovalStatus = post.ApprovalStatus,
            ApprovedByUserId = post.ApprovedByUserId?.ToString(),
            ApprovedOnUtc = post.ApprovedOnUtc,
            RejectionReason = post.RejectionReason,
            IsRecurring = post.IsRecurring,
            RecurrencePattern = post.RecurrencePattern,
            CreatedOnUtc = post.CreatedOnUtc
        };
    }

    private SocialMediaAccountResponse MapAccountToResponse(SocialMediaAccount account)
    {
        // AccessToken is not copied, so responses never include the stored token.
        return new SocialMediaAccountResponse
        {
            Id = account.Id.ToString(),
            Platform = account.Platform,
            AccountName = account.AccountName,
            AccountHandle = account.AccountHandle,
            ProfileImageUrl = account.ProfileImageUrl,
            IsConnected = account.IsConnected,
            TokenExpiresUtc = account.TokenExpiresUtc,
            CreatedOnUtc = account.CreatedOnUtc
        };
    }
}

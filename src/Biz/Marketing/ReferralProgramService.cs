/*
 * Builds referral responses in memory without reading or writing any storage. Creating a referral
 * echoes the request's email under a new id with Pending status; fetching returns the given id
 * with a new referrer id, a fixed email, Qualified status and a creation time ten days before now.
 */
#nullable enable
using TorroZo.Common.Biz.Marketing;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

public class ReferralProgramService
{
    public ReferralProgramService(ILogger<ReferralProgramService> logger)
    {
    }

    public async Task<ReferralResponse> CreateReferralAsync(
        CreateReferralRequest request, 
        DbObjectId merchantId, 
        DbObjectId customerId)
    {
        await Task.CompletedTask;
        
        return new ReferralResponse
        {
            Id = DbObjectId.NewId(),
            ReferrerId = customerId,
            ReferredEmail = request.ReferredEmail,
            Status = ReferralStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    public async Task<ReferralResponse?> GetReferralAsync(DbObjectId referralId, DbObjectId merchantId)
    {
        await Task.CompletedTask;
        
        return new ReferralResponse
        {
            Id = referralId,
            ReferrerId = DbObjectId.NewId(),
            ReferredEmail = "friend@example.com",
            Status = ReferralStatus.Qualified,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-10)
        };
    }
}

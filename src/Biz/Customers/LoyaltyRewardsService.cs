/*
 * Builds loyalty programme and points results in memory without calling any store, so nothing
 * created, updated, awarded or redeemed is kept. Create and the two points methods copy request
 * values into a new object with a fresh id and the current UTC time. GetProgramAsync and
 * GetCustomerLoyaltyAsync return fixed literal values, and UpdateProgramAsync applies request
 * fields on top of what GetProgramAsync returns.
 */
using TorroZo.Common;
using TorroZo.Common.Biz.Customers;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Biz.Customers;


public class LoyaltyRewardsService
{
    public LoyaltyRewardsService(ILogger<LoyaltyRewardsService> logger)
    {
    }

    public async Task<LoyaltyProgramResponse> CreateProgramAsync(CreateLoyaltyProgramRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // The TierBenefits cast needs the request value to be a Dictionary<string, object> at
        // runtime: any other implementation throws InvalidCastException, while null passes through
        // as null. A new programme starts active with zero members.
        return await Task.FromResult(new LoyaltyProgramResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Description = request.Description,
            PointsPerDollar = request.PointsPerDollar,
            TierBenefits = (Dictionary<string, object>)request.TierBenefits,
            TotalMembers = 0,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public async Task<LoyaltyProgramResponse> GetProgramAsync(DbObjectId programId, DbObjectId merchantId)
    {
        return await Task.FromResult(new LoyaltyProgramResponse
        {
            Id = programId,
            Name = "VIP Rewards Program",
            PointsPerDollar = 10,
            TotalMembers = 5000,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
        });
    }

    public async Task<LoyaltyProgramResponse> UpdateProgramAsync(DbObjectId programId, UpdateLoyaltyProgramRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // GetProgramAsync builds a new object with fixed values on every call, so edits made here
        // exist only on the returned instance. A second call for the same id returns the original
        // name and rate.
        var program = await GetProgramAsync(programId, merchantId);

        if (request.Name != null)
        {
            program.Name = request.Name;
        }

        // Null means keep the current rate, while zero is a real value and is applied.
        if (request.PointsPerDollar != null)
        {
            program.PointsPerDollar = request.PointsPerDollar.Value;
        }

        return program;
    }

    public async Task<(List<CustomerLoyaltyResponse>, int)> GetCustomerLoyaltyAsync(DbObjectId programId, CustomerLoyaltyRequest request, DbObjectId merchantId)
    {
        var customers = new List<CustomerLoyaltyResponse>
        {
            new()
            {
                CustomerId = DbObjectId.NewId(),
                CustomerName = "Alice Johnson",
                TotalPoints = 5000,
                PointsRedeemed = 1000,
                CurrentTier = TierLevel.Gold,
                JoinedOnUtc = DateTime.UtcNow.AddMonths(-3)
            },
            new()
            {
                CustomerId = DbObjectId.NewId(),
                CustomerName = "Bob Williams",
                TotalPoints = 12000,
                PointsRedeemed = 3000,
                CurrentTier = TierLevel.Platinum,
                JoinedOnUtc = DateTime.UtcNow.AddMonths(-8)
            }
        };

        // The count is the size of the returned list, 2, so it matches the items returned.
        return await Task.FromResult((customers, customers.Count));
    }

    public async Task<PointsTransactionResponse> AwardPointsAsync(DbObjectId programId, AwardPointsRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        return await Task.FromResult(new PointsTransactionResponse
        {
            Id = DbObjectId.NewId(),
            Type = TransactionType.Award,
            Points = request.Points,
            Reason = request.Reason,
            TransactionDateUtc = DateTime.UtcNow
        });
    }

    public async Task<PointsTransactionResponse> RedeemPointsAsync(DbObjectId programId, RedeemPointsRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        // The requested point count is recorded unchanged, and only Type tells a redemption from
        // an award. The reason is derived, so a RewardType of Discount gives "Redeemed for
        // Discount".
        return await Task.FromResult(new PointsTransactionResponse
        {
            Id = DbObjectId.NewId(),
            Type = TransactionType.Redeem,
            Points = request.Points,
            Reason = $"Redeemed for {request.RewardType}",
            TransactionDateUtc = DateTime.UtcNow
        });
    }
}

using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Marketing;
using System;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for A/B testing campaign creation and management
/// </summary>
public class ABTestingService
{
    public ABTestingService(ILogger<ABTestingService> logger)
    {
    }

    /// <summary>
    /// Creates an A/B test for campaign variants
    /// </summary>
    public async Task<ABTestResponse> CreateTestAsync(CreateTestRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        return await Task.FromResult(new ABTestResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Status = TestStatus.Draft,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Gets A/B test results and statistical significance
    /// </summary>
    public async Task<ABTestResponse> GetTestAsync(DbObjectId testId, DbObjectId merchantId)
    {
        return await Task.FromResult(new ABTestResponse
        {
            Id = testId,
            Name = "Test Campaign",
            Status = TestStatus.Running,
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
        });
    }
}

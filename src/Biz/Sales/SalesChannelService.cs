/*
 * Builds sales-channel responses entirely in memory. Creating a channel copies the request into a
 * new record with a fresh id and zero totals, while lookup, listing and performance return fixed
 * channel values. Update fetches through the lookup, then overlays only the request fields that
 * are set. Nothing is kept between calls, so an update never sees an earlier create, and every
 * call returns new objects.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

public class SalesChannelService
{
    public SalesChannelService(ILogger<SalesChannelService> logger)
    {
    }

    /// <summary>
    /// Copies each request field as given, with no checks, starts both totals at zero and stamps
    /// CreatedOnUtc with the current UTC time.
    /// </summary>
    public async Task<SalesChannelResponse> CreateSalesChannelAsync(CreateSalesChannelRequest request, DbObjectId merchantId)
    {
        // Awaiting the completed task keeps the method async while it finishes synchronously.
        await Task.CompletedTask;

        var channel = new SalesChannelResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Type = request.Type,
            Description = request.Description,
            Configuration = request.Configuration,
            IsActive = request.IsActive,
            TotalOrders = 0,
            TotalRevenue = 0,
            CreatedOnUtc = DateTime.UtcNow
        };

        return channel;
    }

    public async Task<SalesChannelResponse> GetSalesChannelByIdAsync(string id, DbObjectId merchantId)
    {
        await Task.CompletedTask;

        // Only Id depends on the caller's input; the other values are fixed, with CreatedOnUtc set
        // six months before the call.
        var channel = new SalesChannelResponse
        {
            Id = new DbObjectId(id),
            Name = "Online Store",
            Type = SalesChannelType.Website,
            IsActive = true,
            TotalOrders = 1250,
            TotalRevenue = 125000,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
        };

        return channel;
    }

    public async Task<SalesChannelResponse> UpdateSalesChannelAsync(string id, UpdateSalesChannelRequest request, DbObjectId merchantId)
    {
        var channel = await GetSalesChannelByIdAsync(id, merchantId);

        if (channel != null)
        {
            // Name is replaced only when non-empty, so an empty string keeps the old name, whereas
            // Description and Configuration are replaced by any non-null value, including an empty
            // one.
            if (!string.IsNullOrEmpty(request.Name))
            {
                channel.Name = request.Name;
            }

            if (request.Description != null)
            {
                channel.Description = request.Description;
            }

            if (request.Configuration != null)
            {
                channel.Configuration = request.Configuration;
            }

            // A null IsActive leaves the current state, while an explicit false deactivates the
            // channel.
            if (request.IsActive.HasValue)
            {
                channel.IsActive = request.IsActive.Value;
            }

            // Set on every update, even when no field changed.
            channel.ModifiedOnUtc = DateTime.UtcNow;
        }

        return channel;
    }

    public async Task<(List<SalesChannelResponse> channels, int totalCount)> ListSalesChannelsAsync(ListSalesChannelsRequest request, DbObjectId merchantId)
    {
        await Task.CompletedTask;

        var channels = new List<SalesChannelResponse>
        {
            new SalesChannelResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Online Store",
                Type = SalesChannelType.Website,
                IsActive = true,
                TotalOrders = 1250,
                TotalRevenue = 125000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
            },
            new SalesChannelResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Amazon Marketplace",
                Type = SalesChannelType.Marketplace,
                IsActive = true,
                TotalOrders = 850,
                TotalRevenue = 95000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-3)
            }
        };

        // totalCount is the size of the returned list, here 2.
        return (channels, channels.Count);
    }

    public async Task<List<SalesChannelPerformanceResponse>> GetChannelPerformanceAsync(DbObjectId merchantId)
    {
        await Task.CompletedTask;

        // Averages are revenue over orders: 125000 / 1250 = 100.00 and 95000 / 850 ≈ 111.76. The
        // ChannelIds are fresh, so they match no id from the listing.
        return new List<SalesChannelPerformanceResponse>
        {
            new SalesChannelPerformanceResponse
            {
                ChannelId = DbObjectId.NewId(),
                ChannelName = "Online Store",
                TotalOrders = 1250,
                TotalRevenue = 125000,
                AverageOrderValue = 100.00m,
                ConversionRate = 3.0m
            },
            new SalesChannelPerformanceResponse
            {
                ChannelId = DbObjectId.NewId(),
                ChannelName = "Amazon",
                TotalOrders = 850,
                TotalRevenue = 95000,
                AverageOrderValue = 111.76m,
                ConversionRate = 5.0m
            }
        };
    }
}

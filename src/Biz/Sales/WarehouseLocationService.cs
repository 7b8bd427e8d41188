/*
 * Manages a merchant's warehouses and the storage locations inside them. Create methods copy the
 * request into a new response with a fresh id and zeroed counters, and get methods build a record
 * around the given id. Update methods call the matching get method and overwrite only the fields
 * the request supplies, so each update begins from the values the get method produces. Location
 * updates then recompute UtilizationPercentage from CurrentQuantity and Capacity.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

public class WarehouseLocationService
{
    /// <summary>
    /// Injected through the constructor and used for one information entry per public method call.
    /// </summary>
    private readonly ILogger<WarehouseLocationService> _logger;

    public WarehouseLocationService(ILogger<WarehouseLocationService> logger)
    {
        _logger = logger;
    }

    #region Warehouse Methods

    /// <summary>
    /// A new warehouse starts with zero locations, products and inventory value; IsActive and
    /// IsPrimary are copied from the request as given.
    /// </summary>
    public async Task<WarehouseResponse> CreateWarehouseAsync(CreateWarehouseRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Creating warehouse {WarehouseName}", request.Name);

        var warehouse = new WarehouseResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Code = request.Code,
            Description = request.Description,
            Address = request.Address,
            Contact = request.Contact,
            IsActive = request.IsActive,
            IsPrimary = request.IsPrimary,
            TotalLocations = 0,
            TotalProducts = 0,
            TotalInventoryValue = 0,
            CreatedOnUtc = DateTime.UtcNow
        };

        // Completes without suspending, so the result is ready on return.
        await Task.CompletedTask;
        return warehouse;
    }

    /// <summary>
    /// Builds an active primary warehouse around the parsed id with 50 locations, 1200 products,
    /// inventory value 2500000 and a creation time six months before the call; none of these depend
    /// on the id.
    /// </summary>
    public async Task<WarehouseResponse> GetWarehouseByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting warehouse {WarehouseId}", id);

        var warehouse = new WarehouseResponse
        {
            Id = new DbObjectId(id),
            Name = "Main Warehouse",
            Code = "WH-001",
            Description = "Primary distribution center",
            Address = new AddressInfo
            {
                Street1 = "123 Warehouse Blvd",
                City = "Los Angeles",
                StateProvince = "CA",
                PostalCode = "90001",
                Country = "USA"
            },
            Contact = new ContactInfo
            {
                ContactName = "John Smith",
                Phone = "+1-555-0100",
                Email = "warehouse@company.com"
            },
            IsActive = true,
            IsPrimary = true,
            TotalLocations = 50,
            TotalProducts = 1200,
            TotalInventoryValue = 2500000,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
        };

        await Task.CompletedTask;
        return warehouse;
    }

    public async Task<WarehouseResponse> UpdateWarehouseAsync(
        string id, UpdateWarehouseRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Updating warehouse {WarehouseId}", id);

        var warehouse = await GetWarehouseByIdAsync(id, merchantId);
        if (warehouse != null)
        {
            // Name ignores null and empty values. Description, Address and Contact are replaced
            // whenever they are non-null, and the two flags change only when the request carries a
            // value. ModifiedOnUtc is stamped even if nothing changed.
            if (!string.IsNullOrEmpty(request.Name)) warehouse.Name = request.Name;
            if (request.Description != null) warehouse.Description = request.Description;
            if (request.Address != null) warehouse.Address = request.Address;
            if (request.Contact != null) warehouse.Contact = request.Contact;
            if (request.IsActive.HasValue) warehouse.IsActive = request.IsActive.Value;
            if (request.IsPrimary.HasValue) warehouse.IsPrimary = request.IsPrimary.Value;
            warehouse.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return warehouse;
    }

    /// <summary>
    /// Returns two warehouses with new ids on each call, one primary and one not, whose addresses
    /// hold only city, state and country; TotalCount is the list's length.
    /// </summary>
    public async Task<(List<WarehouseResponse> Items, int TotalCount)> ListWarehousesAsync(
        ListWarehousesRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing warehouses");

        var items = new List<WarehouseResponse>
        {
            new WarehouseResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Main Warehouse",
                Code = "WH-001",
                Description = "Primary distribution center",
                Address = new AddressInfo
                {
                    City = "Los Angeles",
                    StateProvince = "CA",
                    Country = "USA"
                },
                IsActive = true,
                IsPrimary = true,
                TotalLocations = 50,
                TotalProducts = 1200,
                TotalInventoryValue = 2500000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-6)
            },
            new WarehouseResponse
            {
                Id = DbObjectId.NewId(),
                Name = "East Coast Warehouse",
                Code = "WH-002",
                Description = "Secondary distribution center",
                Address = new AddressInfo
                {
                    City = "New York",
                    StateProvince = "NY",
                    Country = "USA"
                },
                IsActive = true,
                IsPrimary = false,
                TotalLocations = 30,
                TotalProducts = 800,
                TotalInventoryValue = 1500000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-3)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    #endregion

    #region Location Methods

    /// <summary>
    /// The location is attached to the warehouse id parsed from the request. It starts empty, so
    /// CurrentQuantity and UtilizationPercentage are zero whatever Capacity is given, and
    /// WarehouseName is a literal rather than looked up.
    /// </summary>
    public async Task<LocationResponse> CreateLocationAsync(CreateLocationRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Creating location {LocationName} in warehouse {WarehouseId}", request.Name, request.WarehouseId);

        var location = new LocationResponse
        {
            Id = DbObjectId.NewId(),
            WarehouseId = new DbObjectId(request.WarehouseId),
            WarehouseName = "Main Warehouse",
            Name = request.Name,
            Code = request.Code,
            Type = request.Type,
            Aisle = request.Aisle,
            Rack = request.Rack,
            Shelf = request.Shelf,
            Bin = request.Bin,
            Capacity = request.Capacity,
            CurrentQuantity = 0,
            UtilizationPercentage = 0,
            IsActive = request.IsActive,
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return location;
    }

    /// <summary>
    /// Builds an active shelf location around the parsed id holding 75 of 100 units, so its
    /// UtilizationPercentage of 75 agrees with the formula in UpdateLocationAsync; its WarehouseId
    /// is new on each call.
    /// </summary>
    public async Task<LocationResponse> GetLocationByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting location {LocationId}", id);

        var location = new LocationResponse
        {
            Id = new DbObjectId(id),
            WarehouseId = DbObjectId.NewId(),
            WarehouseName = "Main Warehouse",
            Name = "Aisle A - Rack 1 - Shelf 3",
            Code = "A1S3",
            Type = LocationType.Shelf,
            Aisle = "A",
            Rack = "1",
            Shelf = "3",
            Bin = "B01",
            Capacity = 100,
            CurrentQuantity = 75,
            UtilizationPercentage = 75,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
        };

        await Task.CompletedTask;
        return location;
    }

    public async Task<LocationResponse> UpdateLocationAsync(
        string id, UpdateLocationRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Updating location {LocationId}", id);

        var location = await GetLocationByIdAsync(id, merchantId);
        if (location != null)
        {
            // Name must be non-empty to change. The position strings change when non-null, so an
            // empty string clears them. Type, Capacity and IsActive change only when they have a
            // value.
            if (!string.IsNullOrEmpty(request.Name)) location.Name = request.Name;
            if (request.Type.HasValue) location.Type = request.Type.Value;
            if (request.Aisle != null) location.Aisle = request.Aisle;
            if (request.Rack != null) location.Rack = request.Rack;
            if (request.Shelf != null) location.Shelf = request.Shelf;
            if (request.Bin != null) location.Bin = request.Bin;
            if (request.Capacity.HasValue) location.Capacity = request.Capacity.Value;
            if (request.IsActive.HasValue) location.IsActive = request.IsActive.Value;
            location.ModifiedOnUtc = DateTime.UtcNow;

            // Runs after Capacity may have changed, so a new capacity shows in the same call. The
            // double cast avoids integer division, which would give 0 for 75/100, and the int cast
            // truncates: 75 of 80 is 93.75 and becomes 93. A missing or zero capacity keeps the
            // previous percentage instead of dividing by zero. A quantity above capacity gives
            // more than 100, for example 75 of 50 gives 150.
            if (location.Capacity.HasValue && location.Capacity.Value > 0)
            {
                location.UtilizationPercentage = (int)((location.CurrentQuantity / (double)location.Capacity.Value) * 100);
            }
        }

        await Task.CompletedTask;
        return location;
    }

    /// <summary>
    /// Returns a shelf location and a receiving dock, each with new ids, whose percentages of 75
    /// for 75 of 100 and 40 for 20 of 50 match the update formula; TotalCount is the list's length.
    /// </summary>
    public async Task<(List<LocationResponse> Items, int TotalCount)> ListLocationsAsync(
        ListLocationsRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing locations");

        var items = new List<LocationResponse>
        {
            new LocationResponse
            {
                Id = DbObjectId.NewId(),
                WarehouseId = DbObjectId.NewId(),
                WarehouseName = "Main Warehouse",
                Name = "Aisle A - Rack 1 - Shelf 3",
                Code = "A1S3",
                Type = LocationType.Shelf,
                Aisle = "A",
                Rack = "1",
                Shelf = "3",
                Capacity = 100,
                CurrentQuantity = 75,
                UtilizationPercentage = 75,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-2)
            },
            new LocationResponse
            {
                Id = DbObjectId.NewId(),
                WarehouseId = DbObjectId.NewId(),
                WarehouseName = "Main Warehouse",
                Name = "Receiving Dock 1",
                Code = "RD-01",
                Type = LocationType.Receiving,
                Capacity = 50,
                CurrentQuantity = 20,
                UtilizationPercentage = 40,
                IsActive = true,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-1)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    #endregion
}

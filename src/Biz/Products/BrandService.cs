using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Products;


namespace TorroZo.Services.Biz.Products;

/// <summary>
/// Service responsible for brand management including CRUD operations,
/// brand validation, and association with manufacturers
/// </summary>
public class BrandService : IOEliteService
{
    private OeCore _oeCore;
    private readonly BrandRepository _brandRepository;

    public BrandService(OeCore oeCore,BrandRepository brandRepository) 
    {
        this._oeCore = oeCore;
        this._brandRepository = brandRepository;
    }

    /// <summary>
    /// Gets the TorroZo core context
    /// </summary>
    public OeCore OeCore => this._oeCore;

    #region Public Brand Operations

    /// <summary>
    /// Gets all brands from the repository
    /// </summary>
    public async Task<List<Tag<BrandData>>> GetBrandsAsync()
    {
        var brands = await _brandRepository.GetBrandsAsync();
        return brands.ToList();
    }

    /// <summary>
    /// Gets a brand by its unique identifier
    /// </summary>
    public Task<Tag<BrandData>?> GetBrandAsync(string id)
    {
        return _brandRepository.GetBrandAsync(id);
    }

    /// <summary>
    /// Gets a brand by its name
    /// </summary>
    public Task<Tag<BrandData>?> GetBrandByNameAsync(string name)
    {
        return _brandRepository.GetBrandByNameAsync(name);
    }

    /// <summary>
    /// Creates a new brand with validation and manufacturer association
    /// </summary>
    public async Task<Tag<BrandData>> CreateBrandAsync(string name, string? fullName = null, string? website = null,
        string? manufacturerId = null, DbObjectId? createdBy = null) 
    {
        // Business validation
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Brand name is required");
        }

        // Check if brand name already exists
        var existingBrand = await GetBrandByNameAsync(name);
        if (existingBrand != null)
        {
            throw new InvalidOperationException($"Brand with name '{name}' already exists");
        }

        // Validate manufacturer ID if provided
        DbObjectId? validatedManufacturerId = null;
        if (!string.IsNullOrEmpty(manufacturerId))
        {
            if (!DbObjectId.TryParse(manufacturerId, out var parsedManufacturerId))
            {
                throw new ArgumentException("Invalid manufacturer ID format");
            }
            validatedManufacturerId = parsedManufacturerId;
        }

        // Create brand data
        var brandTag = new Tag<BrandData>()
        {
            Id = DbObjectId.NewId(),
            Name = name,
            TagData = new BrandData()
            {
                FullName = fullName ?? name,
                Website = website ?? string.Empty,
                ManufacturerId = validatedManufacturerId,
            },
            Status = EntityStatus.DRAFT,
        };

        var createdBrand = await _brandRepository.CreateAsync(brandTag);

        OeCore.LogInformation("Brand created: {BrandId} - {BrandName}", createdBrand.Id, createdBrand.Name);
        return createdBrand;
    }

    /// <summary>
    /// Updates an existing brand
    /// </summary>
    public async Task<Tag<BrandData>?> UpdateBrandAsync(string id, string? name = null, string? fullName = null,
        string? website = null, string? manufacturerId = null, DbObjectId? modifiedBy = null)
    {
        // Validate brand ID
        if (!DbObjectId.TryParse(id, out var brandObjectId))
        {
            throw new ArgumentException("Invalid brand ID format");
        }

        // Check if brand exists
        var existingBrand = await GetBrandAsync(id);
        if (existingBrand == null)
        {
            throw new KeyNotFoundException("Brand not found");
        }

        // If name is being updated, check for conflicts
        if (!string.IsNullOrEmpty(name))
        {
            var conflictingBrand = await GetBrandByNameAsync(name);
            if (conflictingBrand != null && conflictingBrand.Id.ToString() != id)
            {
                throw new InvalidOperationException($"Brand with name '{name}' already exists");
            }
            existingBrand.Name = name;
        }

        // Update properties
        if (existingBrand.TagData != null)
        {
            if (fullName != null)
            {
                existingBrand.TagData.FullName = fullName;
            }
            
            if (website != null)
            {
                existingBrand.TagData.Website = website;
            }
            
            if (manufacturerId != null)
            {
                if (string.IsNullOrEmpty(manufacturerId))
                {
                    existingBrand.TagData.ManufacturerId = null;
                }
                else
                {
                    if (!DbObjectId.TryParse(manufacturerId, out var parsedManufacturerId))
                    {
                        throw new ArgumentException("Invalid manufacturer ID format");
                    }
                    existingBrand.TagData.ManufacturerId = parsedManufacturerId;
                }
            }
        }

        var updatedBrand = await _brandRepository.UpdateAsync(existingBrand);
        
        OeCore.LogInformation("Brand updated: {BrandId}", id);
        return updatedBrand;
    }

    /// <summary>
    /// Deletes a brand (soft delete)
    /// </summary>
    public async Task<bool> DeleteBrandAsync(string id, DbObjectId? deletedBy = null)
    {
        // Validate brand ID
        if (!DbObjectId.TryParse(id, out var brandObjectId))
        {
            throw new ArgumentException("Invalid brand ID format");
        }

        var brand = await GetBrandAsync(id);
        if (brand == null)
        {
            return false;
        }

        // Update status to SUSPENDED instead of hard delete
        brand.Status = EntityStatus.SUSPENDED;
        await _brandRepository.UpdateAsync(brand);
        
        OeCore.LogInformation("Brand deleted: {BrandId}", id);
        return true;
    }

    /// <summary>
    /// Checks brand name availability
    /// </summary>
    public async Task<bool> IsBrandNameAvailableAsync(string name, string? excludeId = null)
    {
        var existingBrand = await GetBrandByNameAsync(name);
        
        // If no brand with this name exists, it's available
        if (existingBrand == null)
        {
            return true;
        }

        // If excluding a specific ID and the found brand has that ID, it's available
        if (!string.IsNullOrEmpty(excludeId) && existingBrand.Id.ToString() == excludeId)
        {
            return true;
        }

        // Name is taken
        return false;
    }

    /// <summary>
    /// Gets brands by manufacturer
    /// </summary>
    public Task<List<Tag<BrandData>>> GetBrandsByManufacturerAsync(string manufacturerId)
    {
        return _brandRepository.GetBrandsByManufacturerAsync(manufacturerId);
    }

    #endregion
}

using TorroZo.Common.Biz.Products;

namespace TorroZo.Data.Repositories.Biz.Products;

/// <summary>
/// Brands, kept as Tag&lt;BrandData&gt; records; ids come as their 24-hex text. A suspended brand (soft deleted) is left
/// out of the lists but still found by id and name.
/// </summary>
public class BrandRepository
{
    private readonly DbCentre _dbCentre;

    public BrandRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The brands not suspended, by name</summary>
    public Task<List<Tag<BrandData>>> GetBrandsAsync() =>
        _dbCentre.GetQuery<Tag<BrandData>>().Where(b => b.Status != EntityStatus.SUSPENDED).OrderBy(b => b.Name).ToListAsync();

    /// <summary>The brands not suspended whose data names the manufacturer, by name; none for an id that does not parse</summary>
    public async Task<List<Tag<BrandData>>> GetBrandsByManufacturerAsync(string manufacturerId)
    {
        if (!DbObjectId.TryParse(manufacturerId, out var id))
            return [];
        DbObjectId? manufacturer = id;
        return await _dbCentre.GetQuery<Tag<BrandData>>()
            .Where(b => b.Status != EntityStatus.SUSPENDED && b.TagData!.ManufacturerId == manufacturer)
            .OrderBy(b => b.Name).ToListAsync();
    }

    /// <summary>The brand with the id; null for an id that does not parse</summary>
    public async Task<Tag<BrandData>?> GetBrandAsync(string id)
    {
        if (!DbObjectId.TryParse(id, out var brandId))
            return null;
        return await _dbCentre.GetQuery<Tag<BrandData>>().Where(b => b.Id == brandId).FirstOrDefaultAsync();
    }

    public Task<Tag<BrandData>?> GetBrandByNameAsync(string name) =>
        _dbCentre.GetQuery<Tag<BrandData>>().Where(b => b.Name == name).FirstOrDefaultAsync();

    public async Task<Tag<BrandData>> CreateAsync(Tag<BrandData> brand)
    {
        if (brand.CreatedOnUtc == default)
            brand.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Tag<BrandData>>().InsertOneAsync(brand);
    }

    /// <summary>Writes the whole brand over the stored one; null when there is none</summary>
    public async Task<Tag<BrandData>?> UpdateAsync(Tag<BrandData> brand)
    {
        brand.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Tag<BrandData>>().Where(b => b.Id == brand.Id).UpdateOneAsync(brand) ? brand : null;
    }
}

/*
 * Serves product catalogue requests for one merchant at a time by handing merchant-scoped calls to
 * ProductRepository. On the way it adds paging arithmetic, SKU uniqueness checks and copying from
 * DTOs onto Product entities. A search runs a count query and a page query with the same filters
 * and combines them into a PagedResult. Create and update both look up the SKU before writing and
 * throw InvalidOperationException on a clash. Site product lists reuse the search query with a
 * fixed sort and size, and wrap each hit in a new SiteProduct.
 */
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Biz.Products;

namespace TorroZo.Services.Biz.Products;

/// <summary>
/// Holds no state besides the injected repository; all methods except the site product ones take
/// merchantId and pass it on to every repository call.
/// </summary>
public class ProductService(ProductRepository repository) : IOEliteService
{
    /// <summary>
    /// Search products with pagination and filtering
    /// </summary>
    public async Task<PagedResult<Product>> SearchProductsAsync(
        ProductSearchParams searchParams,
        DbObjectId merchantId)
    {
        // Page is 1-based: page 3 with PageSize 20 skips 40 items.
        var skip = (searchParams.Page - 1) * searchParams.PageSize;

        // Get total count
        var totalCount = await repository.CountAsync(
            merchantId,
            searchParams.Search,
            searchParams.ProductType,
            searchParams.CategoryId,
            searchParams.StockControlEnabled,
            searchParams.ForceOutOfStock);

        // Get paginated results
        var products = await repository.SearchAsync(
            merchantId,
            searchParams.Search,
            searchParams.ProductType,
            searchParams.CategoryId,
            searchParams.StockControlEnabled,
            searchParams.ForceOutOfStock,
            searchParams.SortBy,
            searchParams.SortOrder?.ToLower() == "asc",
            skip,
            searchParams.PageSize);

        // TotalPages rounds up: 45 matches at PageSize 20 give 2.25, so 3 pages; no matches give 0
        // pages.
        return new PagedResult<Product>
        {
            Items = products,
            TotalCount = (int)totalCount,
            Page = searchParams.Page,
            PageSize = searchParams.PageSize,
            TotalPages = (int)Math.Ceiling(totalCount / (double)searchParams.PageSize)
        };
    }

    /// <summary>
    /// Get product by ID
    /// </summary>
    public async Task<Product?> GetByIdAsync(DbObjectId productId, DbObjectId merchantId)
    {
        // Returns the repository result unchanged, which is null when nothing matches both the id
        // and the merchant.
        return await repository.GetByIdAsync(productId, merchantId);
    }

    /// <summary>
    /// Get product by SKU
    /// </summary>
    public async Task<Product?> GetBySkuAsync(string sku, DbObjectId merchantId)
    {
        // CreateAsync and UpdateAsync use the same repository lookup for their duplicate SKU
        // checks.
        return await repository.GetBySkuAsync(sku, merchantId);
    }

    /// <summary>
    /// Create a new product
    /// </summary>
    public async Task<Product> CreateAsync(
        CreateProductDto createDto,
        DbObjectId merchantId)
    {
        // Check for duplicate SKU
        if (!string.IsNullOrWhiteSpace(createDto.Sku))
        {
            // Only a non-blank SKU is checked, so several products may share a null or blank SKU.
            var existing = await repository.GetBySkuAsync(createDto.Sku, merchantId);
            if (existing != null)
            {
                throw new InvalidOperationException($"Product with SKU '{createDto.Sku}' already exists");
            }
        }

        // Id is not set here, and OwnerMerchantId comes from the caller's merchantId rather than
        // from the DTO.
        var product = new Product
        {
            Name = createDto.Name,
            ShortDescription = createDto.ShortDescription,
            FullDescription = createDto.FullDescription,
            ProductType = createDto.ProductType,
            OwnerMerchantId = merchantId,
            ProductCategoryId = createDto.ProductCategoryId,
            TaxCategoryId = createDto.TaxCategoryId,
            Sku = createDto.Sku,
            Barcode = createDto.Barcode,
            BarcodeFormat = createDto.BarcodeFormat,
            PriceType = createDto.PriceType,
            StockControlEnabled = createDto.StockControlEnabled,
            ForceOutOfStock = createDto.ForceOutOfStock,
            WeightInGram = createDto.WeightInGram,
            WidthInMm = createDto.WidthInMm,
            HeightInMm = createDto.HeightInMm,
            LengthInMm = createDto.LengthInMm,
            ShippingRateGroupId = createDto.ShippingRateGroupId,
            HasBom = createDto.HasBom,
            IsEndProduct = createDto.IsEndProduct,
            ManufacturerId = createDto.ManufacturerId
        };

        // A null result from the repository becomes an InvalidOperationException, so callers get
        // either a product or an exception.
        return await repository.CreateAsync(product) ??
               throw new InvalidOperationException("Failed to create product");
    }

    /// <summary>
    /// Update an existing product
    /// </summary>
    public async Task<Product?> UpdateAsync(
        DbObjectId productId,
        UpdateProductDto updateDto,
        DbObjectId merchantId)
    {
        // The lookup is merchant-scoped; a missing product yields null rather than an exception,
        // so callers can tell not-found apart from a SKU clash.
        var product = await repository.GetByIdAsync(productId, merchantId);
        if (product == null)
        {
            return null;
        }

        // Check for duplicate SKU (excluding current product)
        if (!string.IsNullOrWhiteSpace(updateDto.Sku) && updateDto.Sku != product.Sku)
        {
            // Runs only when the SKU changes to a non-blank value; keeping the same SKU or
            // clearing it skips the lookup.
            var existing = await repository.GetBySkuAsync(updateDto.Sku, merchantId);
            // The Id comparison keeps the product being updated from counting as its own
            // duplicate.
            if (existing != null && existing.Id != productId)
            {
                throw new InvalidOperationException($"Product with SKU '{updateDto.Sku}' already exists");
            }
        }

        // Update products
        product.Name = updateDto.Name;
        // Every field is overwritten, so a null or default value in the DTO clears the stored
        // value; callers must send the full product, not just the changed fields. OwnerMerchantId
        // is never changed.
        product.ShortDescription = updateDto.ShortDescription;
        product.FullDescription = updateDto.FullDescription;
        product.ProductType = updateDto.ProductType;
        product.ProductCategoryId = updateDto.ProductCategoryId;
        product.TaxCategoryId = updateDto.TaxCategoryId;
        product.Sku = updateDto.Sku;
        product.Barcode = updateDto.Barcode;
        product.BarcodeFormat = updateDto.BarcodeFormat;
        product.PriceType = updateDto.PriceType;
        product.StockControlEnabled = updateDto.StockControlEnabled;
        product.ForceOutOfStock = updateDto.ForceOutOfStock;
        product.WeightInGram = updateDto.WeightInGram;
        product.WidthInMm = updateDto.WidthInMm;
        product.HeightInMm = updateDto.HeightInMm;
        product.LengthInMm = updateDto.LengthInMm;
        product.ShippingRateGroupId = updateDto.ShippingRateGroupId;
        product.HasBom = updateDto.HasBom;
        product.IsEndProduct = updateDto.IsEndProduct;
        product.ManufacturerId = updateDto.ManufacturerId;

        // Returns whatever the repository's update returns for the modified product.
        return await repository.UpdateAsync(product);
    }

    /// <summary>
    /// Delete a product
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId productId, DbObjectId merchantId)
    {
        return await repository.DeleteAsync(productId, merchantId);
    }

    /// <summary>
    /// Get products by category
    /// </summary>
    public async Task<List<Product>> GetByCategoryIdAsync(
        DbObjectId categoryId,
        DbObjectId merchantId,
        int limit = 20)
    {
        return await repository.GetByCategoryIdAsync(categoryId, merchantId, limit);
    }

    /// <summary>
    /// Get featured products
    /// </summary>
    public async Task<List<Product>> GetFeaturedAsync(DbObjectId merchantId, int limit = 10)
    {
        return await repository.GetFeaturedAsync(merchantId, limit);
    }

    /// <summary>
    /// Get site products for website display
    /// </summary>
    public async Task<SiteProductCollection> GetSiteProductsAsync(SiteProductQuery query)
    {
        // Always fetches the first 20 matches sorted by Name ascending, with no text, type or
        // stock filters. A missing OwnerMerchantId becomes DbObjectId.Empty, and only the first
        // entry of CategoryIds is used.
        var products = await repository.SearchAsync(
            query.OwnerMerchantId ?? DbObjectId.Empty,
            null,
            null,
            query.CategoryIds?.FirstOrDefault(),
            null,
            null,
            "Name",
            true,
            0,
            20);
        
        // Each SiteProduct gets a fresh Id on every call, so repeated calls for the same product
        // return different SiteProduct ids, while ProductId and Product point at the catalogue
        // record.
        var siteProducts = products.Select(p => new SiteProduct
        {
            Id = DbObjectId.NewId(),
            ProductId = p.Id,
            WebsiteId = query.WebsiteId,
            Product = p
        }).ToList();

        var collection = new SiteProductCollection();
        collection.AddRange(siteProducts);
        return collection;
    }

    /// <summary>
    /// Get recommended site products
    /// </summary>
    public async Task<SiteProductCollection> GetRecommendedSiteProductsAsync(SiteProductQuery query)
    {
        // Returns the same list as GetSiteProductsAsync for the same query.
        return await GetSiteProductsAsync(query);
    }
}

/// <summary>
/// With the defaults, a search returns page 1 of 20 products sorted by Name ascending; null filters
/// are passed to the repository as they are.
/// </summary>
public class ProductSearchParams
{
    public string? Search { get; set; }
    public ProductType? ProductType { get; set; }
    public DbObjectId? CategoryId { get; set; }
    public bool? StockControlEnabled { get; set; }
    public bool? ForceOutOfStock { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string SortBy { get; set; } = "Name";
    /// <summary>
    /// Compared with "asc" after lowercasing, so "ASC" sorts ascending, while "desc", null or any
    /// other value sorts descending.
    /// </summary>
    public string SortOrder { get; set; } = "asc";
}

/// <summary>
/// Carries the fields that CreateAsync copies into a new Product; merchant ownership is not among
/// them.
/// </summary>
public class CreateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string? FullDescription { get; set; }
    public ProductType ProductType { get; set; }
    public DbObjectId? ProductCategoryId { get; set; }
    public DbObjectId? TaxCategoryId { get; set; }
    /// <summary>
    /// Must be unique per merchant when non-blank; CreateAsync throws on a clash.
    /// </summary>
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public BarcodeFormat? BarcodeFormat { get; set; }
    public PriceType PriceType { get; set; }
    public bool StockControlEnabled { get; set; }
    public bool ForceOutOfStock { get; set; }
    public decimal? WeightInGram { get; set; }
    public decimal? WidthInMm { get; set; }
    public decimal? HeightInMm { get; set; }
    public decimal? LengthInMm { get; set; }
    public DbObjectId? ShippingRateGroupId { get; set; }
    public bool HasBom { get; set; }
    public bool IsEndProduct { get; set; }
    public DbObjectId? ManufacturerId { get; set; }
}

/// <summary>
/// Has the same fields as CreateProductDto, and UpdateAsync copies every one of them onto the
/// stored product.
/// </summary>
public class UpdateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string? ShortDescription { get; set; }
    public string? FullDescription { get; set; }
    public ProductType ProductType { get; set; }
    public DbObjectId? ProductCategoryId { get; set; }
    public DbObjectId? TaxCategoryId { get; set; }
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public BarcodeFormat? BarcodeFormat { get; set; }
    public PriceType PriceType { get; set; }
    public bool StockControlEnabled { get; set; }
    public bool ForceOutOfStock { get; set; }
    public decimal? WeightInGram { get; set; }
    public decimal? WidthInMm { get; set; }
    public decimal? HeightInMm { get; set; }
    public decimal? LengthInMm { get; set; }
    public DbObjectId? ShippingRateGroupId { get; set; }
    public bool HasBom { get; set; }
    public bool IsEndProduct { get; set; }
    public DbObjectId? ManufacturerId { get; set; }
}

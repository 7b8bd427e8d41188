using TorroZo.Common.Products;

namespace TorroZo.Services.Products.Engines;

/// <summary>
/// Optimized data structure containing recommendation engine data
/// Uses efficient lookup dictionaries to prevent O(n³) nested loop issues
/// </summary>
public class OptimizedRecommendationData
{
	/// <summary>
	/// Current customer info and their purchase history
	/// </summary>
	public CustomerPurchaseHistory CustomerHistory { get; set; }

	/// <summary>
	/// All performance data (potentially pre-filtered for efficiency)
	/// </summary>
	public ProductPerformanceCollection ProductPerformances { get; set; } = new();

	/// <summary>
	/// Optimized product relationships with lookup dictionaries
	/// </summary>
	public ProductRelationships ProductRelationships { get; set; }

	/// <summary>
	/// Products that meet basic criteria (in stock, active, etc.)
	/// </summary>
	public List<Product> CandidateProducts { get; set; } = new();
}

/// <summary>
/// Customer's purchase history with optimized lookup structures
/// </summary>
public class CustomerPurchaseHistory
{
	public long CustomerId { get; set; }

	/// <summary>
	/// Products previously purchased with quantity and timing info
	/// </summary>
	public Dictionary<long, ProductPurchaseInfo> PurchasedProducts { get; set; } = new();

	/// <summary>
	/// Categories with purchase frequency counts
	/// </summary>
	public Dictionary<long, int> PreferredCategories { get; set; } = new();

	/// <summary>
	/// Brands with purchase frequency counts
	/// </summary>
	public Dictionary<string, int> PreferredBrands { get; set; } = new();

	/// <summary>
	/// Tags from frequently purchased products with frequency counts
	/// </summary>
	public Dictionary<long, int> PreferredTags { get; set; } = new();

	/// <summary>
	/// Total amount spent
	/// </summary>
	public decimal TotalSpent { get; set; }

	/// <summary>
	/// Total number of orders
	/// </summary>
	public int TotalOrders { get; set; }
}

/// <summary>
/// Details about a previously purchased product
/// </summary>
public class ProductPurchaseInfo
{
	public long ProductId { get; set; }
	public int PurchaseCount { get; set; }
	public DateTime LastPurchaseDate { get; set; }
	public decimal TotalSpent { get; set; }
}

/// <summary>
/// Pre-computed product relationships using optimized data structures
/// </summary>
public class ProductRelationships
{
	/// <summary>
	/// Products grouped by tag for O(1) lookup: Tag ID -> Product IDs that have this tag
	/// This eliminates the need for nested loops when finding tag-related products
	/// </summary>
	public Dictionary<long, List<long>> ProductTags { get; set; } = new();

	/// <summary>
	/// Precomputed category lookup for each product
	/// Optimizes category-based filtering and recommendation scoring
	/// </summary>
	public Dictionary<long, long> ProductCategories { get; set; } = new();

	/// <summary>
	/// Precomputed brand lookup for efficient brand-based recommendations
	/// Avoids repeated property access in performance-critical loops
	/// </summary>
	public Dictionary<long, string> ProductBrands { get; set; } = new();

	/// <summary>
	/// Category hierarchy (parent-child relationships) for efficient hierarchy-based recommendations
	/// </summary>
	public Dictionary<long, List<long>> CategoryHierarchy { get; set; } = new();

	/// <summary>
	/// Products with similar tags for quick lookup
	/// </summary>
	public Dictionary<long, List<long>> TagSimilarities { get; set; } = new();
}

/*
 * Defines the plain data containers used for collaborative filtering. They cover a customer's
 * purchase history, per-product performance figures and precomputed product relationships. One
 * further object bundles these with the candidate products. The classes hold no logic, and lookups
 * are dictionaries keyed by DbObjectId, so a product's data is found by key rather than by
 * scanning a list.
 */
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using TorroZo.Common.Biz.Products;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TorroZo.Services.Biz.Products.Engines
{
    /// <summary>
    /// Data used by the collaborative filtering engine
    /// </summary>
    public class OptimizedRecommendationData
    {
        /// <summary>
        /// CustomerHistory and ProductRelationships have no initializer and stay null until
        /// assigned. The collections below start empty instead.
        /// </summary>
        public CustomerPurchaseHistory CustomerHistory { get; set; }
        public ProductRelationships ProductRelationships { get; set; }
        public ProductPerformanceCollection ProductPerformances { get; set; } = new();
        public List<Product> CandidateProducts { get; set; } = new();
    }

    /// <summary>
    /// Information about a purchased product
    /// </summary>
    public class ProductPurchaseInfo
    {
        public DbObjectId ProductId { get; set; }
        public int PurchaseCount { get; set; }
        public DateTime LastPurchaseDate { get; set; }
        public decimal TotalSpent { get; set; }
    }

    /// <summary>
    /// High-performance customer purchase history with optimized lookups
    /// </summary>
    public class CustomerPurchaseHistory
    {
        public DbObjectId CustomerId { get; set; }
        /// <summary>
        /// Keyed by product id, so each product has at most one purchase entry.
        /// </summary>
        public Dictionary<DbObjectId, ProductPurchaseInfo> PurchasedProducts { get; set; } = new();
        public Dictionary<DbObjectId, int> PreferredCategories { get; set; } = new();
        public Dictionary<string, int> PreferredBrands { get; set; } = new();
        public Dictionary<DbObjectId, int> PreferredTags { get; set; } = new();
        public int TotalOrders { get; set; }
        public decimal TotalSpent { get; set; }
    }

    /// <summary>
    /// High-performance product performance metrics
    /// </summary>
    public class ProductPerformanceInfo
    {
        public DbObjectId ProductId { get; set; }
        public int ViewCount { get; set; }
        public int SalesCount { get; set; }
        public int ReviewCount { get; set; }
        public double AverageRating { get; set; }
        public int EnquiryCount { get; set; }
        /// <summary>
        /// Nullable, so a product may carry no activity date at all, unlike the non-nullable
        /// LastPurchaseDate.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }
    }

    /// <summary>
    /// Optimized product relationships with pre-computed lookups
    /// </summary>
    public class ProductRelationships
    {
        public Dictionary<DbObjectId, List<DbObjectId>> ProductTags { get; set; } = new();
        /// <summary>
        /// Each product maps to exactly one category here and to exactly one brand below. Tags, the
        /// category hierarchy and tag similarities map to lists.
        /// </summary>
        public Dictionary<DbObjectId, DbObjectId> ProductCategories { get; set; } = new();
        public Dictionary<DbObjectId, string> ProductBrands { get; set; } = new();
        public Dictionary<DbObjectId, List<DbObjectId>> CategoryHierarchy { get; set; } = new();
        public Dictionary<DbObjectId, List<DbObjectId>> TagSimilarities { get; set; } = new();
    }
}

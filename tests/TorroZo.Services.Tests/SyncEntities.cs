using TorroZo.Common.Restme;
using TorroZo.Data;
using TorroZo.Restme.MongoDb.DataTypes;

namespace TorroZo.Services.Tests;

// Small entity types for the data-sync engine: orders copy their customer's fields and their lines.

[DbCollection("sync_customers")]
public class SyncCustomer : BaseEntity
{
    public string Name { get; set; } = "";
    public decimal CreditLimit { get; set; }
    public string Tier { get; set; } = "";
    public double Rating { get; set; }
    public List<string> Tags { get; set; } = [];
}

[DbCollection("sync_order_lines")]
public class SyncOrderLine : BaseEntity
{
    public DbObjectId OrderId { get; set; }
    public string Sku { get; set; } = "";
}

[DbCollection("sync_orders")]
public class SyncOrder : BaseEntity
{
    public DbObjectId CustomerId { get; set; }

    [DenormalizedField("sync_customers", fromField: "name", referenceKey: "@CustomerId as _id")]
    public string? CustomerName { get; set; }

    [DenormalizedField("sync_customers", fromField: "credit_limit", referenceKey: "@CustomerId as _id")]
    public decimal CustomerCreditLimit { get; set; }

    [DenormalizedField("sync_customers", fromField: "*", referenceKey: "@CustomerId as _id")]
    public SyncCustomer? Customer { get; set; }

    [DenormalizedField("sync_customers", fromField: "rating", referenceKey: "@CustomerId as _id")]
    public double CustomerRating { get; set; }

    [DenormalizedField("sync_customers", fromField: "tags", referenceKey: "@CustomerId as _id")]
    public List<string>? CustomerTags { get; set; }

    [DenormalizedCollection("sync_order_lines", referenceKey: "@Id as order_id")]
    public List<SyncOrderLine>? Lines { get; set; }

    [DenormalizedField("sync_customers", fromField: "name", query: "{\"tier\": \"gold\"}")]
    public string? GoldCustomerName { get; set; }

    /// <summary>Set to a stub holding only the Id; the whole customer document replaces it</summary>
    [DenormalizedField("sync_customers", fromField: "*", referenceKey: "#Id as _id")]
    public SyncCustomer? Referrer { get; set; }

    [DenormalizedCollection("sync_order_lines", referenceKey: "@Id as order_id", Sort = "{\"sku\": -1}", Limit = 1)]
    public List<SyncOrderLine>? LastLine { get; set; }
}

/// <summary>The older record shape, found by the older cascade through its collection attribute</summary>
[RestmeDbCollection("sync_legacy_orders")]
public class SyncLegacyOrder : BaseEntity
{
    public DbObjectId CustomerId { get; set; }

    [DenormalizedField("sync_customers", fromField: "name", referenceKey: "@CustomerId as _id")]
    public string? CustomerName { get; set; }

    [DenormalizedField("sync_customers", fromField: "tier", referenceKey: "@CustomerId as _id", CascadeUpdate = false)]
    public string? CustomerTier { get; set; }
}

/// <summary>Copies from orders, so a change to a customer reaches it through the orders</summary>
[DbCollection("sync_shipments")]
public class SyncShipment : BaseEntity
{
    public DbObjectId OrderId { get; set; }

    [DenormalizedField("sync_orders", fromField: "customer_name", referenceKey: "@OrderId as _id")]
    public string? CustomerName { get; set; }
}

/// <summary>Stored under the property names (PascalCase): a shipment lists the lines of its order</summary>
[DbCollection("sync_pascal_lines", NamingConvention = DbNamingConvention.PascalCase)]
public class SyncPascalLine : BaseEntity
{
    public DbObjectId OrderId { get; set; }
    public string Sku { get; set; } = "";
}

[DbCollection("sync_pascal_shipments", NamingConvention = DbNamingConvention.PascalCase)]
public class SyncPascalShipment : BaseEntity
{
    public DbObjectId OrderId { get; set; }

    [DenormalizedCollection("sync_pascal_lines", referenceKey: "@OrderId")]
    public List<SyncPascalLine>? Lines { get; set; }
}

/// <summary>A written query narrowed by a reference key: the credit limit of the gold customer the note names</summary>
[DbCollection("sync_notes")]
public class SyncNote : BaseEntity
{
    public string Name { get; set; } = "";

    [DenormalizedField("sync_customers", fromField: "credit_limit", referenceKey: "@Name as name", query: "{'tier': 'gold'}")]
    public decimal CreditLimit { get; set; }
}

/// <summary>Two types that copy each other as whole documents</summary>
[DbCollection("sync_pairs_a")]
public class SyncPairA : BaseEntity
{
    public DbObjectId PartnerId { get; set; }

    [DenormalizedField("sync_pairs_b", fromField: "*", referenceKey: "@PartnerId as _id")]
    public SyncPairB? Partner { get; set; }
}

[DbCollection("sync_pairs_b")]
public class SyncPairB : BaseEntity
{
    public DbObjectId PartnerId { get; set; }

    [DenormalizedField("sync_pairs_a", fromField: "*", referenceKey: "@PartnerId as _id")]
    public SyncPairA? Partner { get; set; }
}

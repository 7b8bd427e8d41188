using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Biz.Search;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories;

/// <summary>
/// The application's database centre: every repository and service reads and writes MongoDB through it
/// </summary>
public class DbCentre : MongoDbCentre
{
    public DbCentre(IConfiguration configuration) : base(configuration)
    {
    }

    public IMongoCollection<T> GetCollectionForMigration<T>(string name) => GetCollection<T>(name);

    /// <summary>A fresh query over the Biz catalogue's products (biz_products) on every get</summary>
    public MongoQuery<Product> Products => GetQuery<Product>();

    /// <summary>A fresh query over the Biz product categories on every get</summary>
    public MongoQuery<ProductCategory> ProductCategories => GetQuery<ProductCategory>();

    /// <summary>A fresh query over the searches made on the merchants' shops on every get</summary>
    public MongoQuery<SearchHistory> SearchHistory => GetQuery<SearchHistory>();

    /// <summary>A fresh query over the Obelisk mailboxes on every get</summary>
    public MongoQuery<TorroZo.Common.Obelisk.Email.Mailbox> Mailboxes => GetQuery<TorroZo.Common.Obelisk.Email.Mailbox>();

    /// <summary>A fresh query over the Obelisk e-mail messages on every get</summary>
    public MongoQuery<TorroZo.Common.Obelisk.Email.EmailMessage> ObeliskEmailMessages => GetQuery<TorroZo.Common.Obelisk.Email.EmailMessage>();
}

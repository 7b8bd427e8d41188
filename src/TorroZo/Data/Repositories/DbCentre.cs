using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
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
}

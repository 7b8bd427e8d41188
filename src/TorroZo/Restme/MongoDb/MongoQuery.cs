/*
 * Builds a MongoDB query step by step on one mutable object: Where ANDs filters, OrderBy calls add
 * sort keys, Skip and Take store paging, Set and Unset gather one combined update. Each builder
 * call returns the same instance, so earlier state stays for later calls. Reads run through Find,
 * which applies filter, sort and paging; updates, deletes, AnyAsync and SumAsync use the filter
 * only.
 */
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Fluent query over one collection: filters, order, paging and field updates gathered, then run by a read or a write
/// </summary>
public class MongoQuery<T>
{
    private readonly IMongoCollection<T> _collection;
    /// <summary>
    /// The empty filter matches every record, so with no Where a read, update or delete covers the
    /// whole collection.
    /// </summary>
    private FilterDefinition<T> _filter = Builders<T>.Filter.Empty;
    private SortDefinition<T>? _sort;
    private UpdateDefinition<T>? _update;
    private int? _skip;
    private int? _take;

    public MongoQuery(IMongoCollection<T> collection)
    {
        _collection = collection;
    }

    public MongoQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        _filter &= Builders<T>.Filter.Where(predicate);
        return this;
    }

    /// <summary>Same as Where</summary>
    public MongoQuery<T> Query(Expression<Func<T, bool>> predicate) => Where(predicate);

    public MongoQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key)
    {
        // A second OrderBy adds a secondary key rather than replacing the first; ToField boxes the
        // key so value-type properties fit the field builder.
        _sort = _sort == null ? Builders<T>.Sort.Ascending(ToField(key)) : _sort.Ascending(ToField(key));
        return this;
    }

    public MongoQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key)
    {
        _sort = _sort == null ? Builders<T>.Sort.Descending(ToField(key)) : _sort.Descending(ToField(key));
        return this;
    }

    /// <summary>
    /// Orders by a sort text such as "name asc, created_on_utc desc" or "CreatedOnUtc": each field is matched to a
    /// property case-insensitively, ignoring underscores
    /// </summary>
    public MongoQuery<T> OrderBy(string? sort)
    {
        // A null or empty text adds no order; each comma part adds a key after the earlier ones.
        foreach (var part in (sort ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // created_on_utc loses its underscores to createdonutc and matches CreatedOnUtc, which
            // is then turned into its stored field name; a word matching no property is used as
            // written.
            var property = typeof(T).GetProperties().FirstOrDefault(p =>
                string.Equals(p.Name, words[0].Replace("_", ""), StringComparison.OrdinalIgnoreCase));
            var field = property == null ? words[0] : MongoDbCentre.GetFieldName(typeof(T), property.Name);
            // Only a second word starting with desc, in any case, sorts descending; asc or no
            // second word sorts ascending.
            var descending = words.Length > 1 && words[1].StartsWith("desc", StringComparison.OrdinalIgnoreCase);
            var next = descending ? Builders<T>.Sort.Descending(field) : Builders<T>.Sort.Ascending(field);
            _sort = _sort == null ? next : Builders<T>.Sort.Combine(_sort, next);
        }
        return this;
    }

    public MongoQuery<T> Skip(int count)
    {
        // The last Skip or Take wins; reads and CountAsync use them, updates and deletes don't.
        _skip = count;
        return this;
    }

    public MongoQuery<T> Take(int count)
    {
        _take = count;
        return this;
    }

    public MongoQuery<T> Set<TField>(Expression<Func<T, TField>> field, TField value)
    {
        _update = _update == null ? Builders<T>.Update.Set(field, value) : Builders<T>.Update.Combine(_update, Builders<T>.Update.Set(field, value));
        return this;
    }

    /// <summary>Removes the field ($unset), gathered with the Set calls</summary>
    public MongoQuery<T> Unset<TField>(Expression<Func<T, TField>> field)
    {
        var unset = Builders<T>.Update.Unset(ToField(field));
        _update = _update == null ? unset : Builders<T>.Update.Combine(_update, unset);
        return this;
    }

    /// <summary>
    /// The compiled selector runs in memory on full records after they are read.
    /// </summary>
    public SelectedQuery<TResult> Select<TResult>(Expression<Func<T, TResult>> selector) => new(this, selector.Compile());

    /// <summary>Reads the records matching a filter given as field/value pairs (operators as nested pairs)</summary>
    public async Task<List<T>> FindAsync(Dictionary<string, object> filter, CancellationToken cancellationToken) =>
        await _collection.Find(new BsonDocument(filter)).ToListAsync(cancellationToken);

    public async Task<List<T>> ToListAsync() => await Find().ToListAsync();

    /// <summary>
    /// Limit(1) replaces any Take on the fluent find.
    /// </summary>
    public async Task<T?> FirstOrDefaultAsync() => await Find().Limit(1).FirstOrDefaultAsync();

    /// <summary>
    /// Reading at most two records is enough for SingleOrDefault to throw when more than one
    /// matches.
    /// </summary>
    public async Task<T?> SingleOrDefaultAsync() => (await Find().Limit(2).ToListAsync()).SingleOrDefault();

    /// <summary>
    /// Paging shapes the count: 25 matches with Skip 20 count 5.
    /// </summary>
    public Task<long> CountAsync() =>
        _collection.CountDocumentsAsync(_filter, new CountOptions { Skip = _skip, Limit = _take });

    public async Task<bool> AnyAsync() => await _collection.Find(_filter).Limit(1).AnyAsync();

    public async Task<decimal> SumAsync(Expression<Func<T, decimal>> selector)
    {
        // Sort and paging are ignored; no match sums to 0.
        var values = await _collection.Find(_filter).Project(selector).ToListAsync();
        return values.Sum();
    }

    public async Task<T> InsertOneAsync(T entity)
    {
        // When the id is an empty DbObjectId, the driver's id generator fills it during the
        // insert, so the returned instance carries its id.
        await _collection.InsertOneAsync(entity);
        return entity;
    }

    /// <summary>Applies the gathered Set calls to every matching record</summary>
    public async Task<long> UpdateAsync()
    {
        // Without Set or Unset nothing is sent; ModifiedCount leaves out matches whose values were
        // already equal.
        if (_update == null)
            return 0;
        return (await _collection.UpdateManyAsync(_filter, _update)).ModifiedCount;
    }

    /// <summary>Replaces the first matching record with the given one</summary>
    public async Task<bool> UpdateOneAsync(T entity) =>
        (await _collection.ReplaceOneAsync(_filter, entity)).MatchedCount > 0;

    /// <summary>Replaces the record with the same id, or inserts it</summary>
    public async Task<bool> ReplaceAsync(T entity)
    {
        // Needs a public Id property holding a DbObjectId; ToBsonValue gives the same BSON form
        // the _id serializer writes, so the filter finds the stored record.
        var id = (DataTypes.DbObjectId)typeof(T).GetProperty("Id")!.GetValue(entity)!;
        // IsAcknowledged is true whether the record was replaced or inserted.
        return (await _collection.ReplaceOneAsync(new BsonDocument("_id", id.ToBsonValue()), entity, new ReplaceOptions { IsUpsert = true })).IsAcknowledged;
    }

    public async Task<long> DeleteAsync() => (await _collection.DeleteManyAsync(_filter)).DeletedCount;

    public async Task<bool> DeleteOneAsync() => (await _collection.DeleteOneAsync(_filter)).DeletedCount > 0;

    public Task<long> DeleteManyAsync() => DeleteAsync();

    private IFindFluent<T, T> Find()
    {
        var find = _collection.Find(_filter);
        if (_sort != null)
            find = find.Sort(_sort);
        if (_skip != null)
            find = find.Skip(_skip);
        if (_take != null)
            find = find.Limit(_take);
        return find;
    }

    private static Expression<Func<T, object>> ToField<TKey>(Expression<Func<T, TKey>> key) =>
        Expression.Lambda<Func<T, object>>(Expression.Convert(key.Body, typeof(object)), key.Parameters);

    /// <summary>A query whose records are reshaped once read</summary>
    public class SelectedQuery<TResult>
    {
        private readonly MongoQuery<T> _query;
        private readonly Func<T, TResult> _selector;

        internal SelectedQuery(MongoQuery<T> query, Func<T, TResult> selector)
        {
            _query = query;
            _selector = selector;
        }

        /// <summary>
        /// The wrapped query's filter, order and paging apply before reshaping.
        /// </summary>
        public async Task<List<TResult>> ToListAsync() => (await _query.ToListAsync()).Select(_selector).ToList();
    }
}

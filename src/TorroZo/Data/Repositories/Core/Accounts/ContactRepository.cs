using System.Linq.Expressions;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using TorroZo.Common.Core.Accounts;

namespace TorroZo.Data.Repositories.Core.Accounts;

/// <summary>
/// Contacts: the people who sign in (collection core_contacts)
/// </summary>
public class ContactRepository
{
    private readonly DbCentre _dbCentre;

    public ContactRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The contacts the query names (the one with ContactId, when it is set)</summary>
    public async Task<List<Contact>> GetContactsAsync(ContactQuery query)
    {
        var find = _dbCentre.GetQuery<Contact>();
        if (query.ContactId.HasValue)
            find.Where(c => c.Id == query.ContactId.Value);
        return await find.ToListAsync();
    }

    public async Task<Contact?> GetByIdAsync(DbObjectId contactId) =>
        await _dbCentre.GetQuery<Contact>().Where(c => c.Id == contactId).FirstOrDefaultAsync();

    /// <summary>The contact whose primary e-mail is the address, in any letter case</summary>
    public async Task<Contact?> GetByEmailAsync(string email) =>
        await _dbCentre.GetCollection<Contact>().Find(ExactIgnoringCase(c => c.PrimaryEmail, email)).FirstOrDefaultAsync();

    /// <summary>The contact with the value as primary e-mail or username (in any letter case), or as phone number</summary>
    public async Task<Contact?> GetByEmailUsernameOrPhoneAsync(string value) =>
        await _dbCentre.GetCollection<Contact>().Find(Builders<Contact>.Filter.Or(
            ExactIgnoringCase(c => c.PrimaryEmail, value),
            ExactIgnoringCase(c => c.Username, value),
            Builders<Contact>.Filter.Eq(c => c.PhoneNumber, value))).FirstOrDefaultAsync();

    private static FilterDefinition<Contact> ExactIgnoringCase(Expression<Func<Contact, object?>> field, string value) =>
        Builders<Contact>.Filter.Regex(field, new MongoDB.Bson.BsonRegularExpression($"^{Regex.Escape(value)}$", "i"));
}

using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories.Core.Accounts;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Finds the contacts who sign in
/// </summary>
public class ContactService : IOEliteService
{
    private readonly ContactRepository _contactRepository;

    public ContactService(ContactRepository contactRepository)
    {
        _contactRepository = contactRepository;
    }

    public Task<Contact?> GetContactAsync(DbObjectId contactId) => _contactRepository.GetByIdAsync(contactId);

    /// <summary>The contact with the primary e-mail address (in any letter case)</summary>
    public Task<Contact?> GetContactByEmailAsync(string email) => _contactRepository.GetByEmailAsync(email);

    /// <summary>The contact a sign-in name stands for: its e-mail address, username or phone number</summary>
    public Task<Contact?> GetContactByEmailOrUsernameAsync(string emailOrUsername) =>
        _contactRepository.GetByEmailUsernameOrPhoneAsync(emailOrUsername);
}

/*
 * Users' address books and the contacts in them. Both types are marked for sequential ids. Each
 * contact keeps its own UserId next to its optional AddressBookId.
 */
using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Contacts;

/// <summary>A user's address book</summary>
[DbSequentialId]
public class AddressBook : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Color { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsPublic { get; set; }
    public bool IsReadOnly { get; set; }
    /// <summary>
    /// Settings is a free-form string map with the same shape as Calendar.Settings.
    /// </summary>
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>A contact of an address book (not the accounts area's contact)</summary>
[DbSequentialId]
public class Contact : BaseEntity
{
    public DbObjectId UserId { get; set; }
    /// <summary>
    /// AddressBookId is nullable, so a contact can exist outside any address book and still belong
    /// to its user.
    /// </summary>
    public DbObjectId? AddressBookId { get; set; }
    public string? Uid { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Company { get; set; }
    public string? Title { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
    public string? Website { get; set; }
    public string? Notes { get; set; }
    public string? VcardData { get; set; }
    /// <summary>
    /// A contact's picture can be held as a link in PhotoUrl or as raw bytes in Photo; both are
    /// optional.
    /// </summary>
    public string? PhotoUrl { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsBlocked { get; set; }
    /// <summary>
    /// Tags and CustomFields start empty rather than null on a new contact.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, string> CustomFields { get; set; } = new();
    public byte[]? Photo { get; set; }
    public DateTime? LastModified { get; set; }
}

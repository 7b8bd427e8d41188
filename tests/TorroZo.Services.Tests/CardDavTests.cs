/*
 * Drives CardDavDataService against MongoDB after StartAsync drops the address book and contact
 * collections. Ann and Bob serve as two owner ids, so calls can be tried by the owner and by
 * someone else. One test takes address books and contacts through create, update, search, count
 * and delete, including removing a book's contacts with it. The other reads a typed vCard 3.0 into
 * contact fields and exports the book as vCard text, which is read back in again.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.Contacts;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Obelisk.CardDav;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// CardDAV data service from the start's registration: address books and contacts per owner on MongoDB, vCard in and out
/// </summary>
[Collection("db")]
public class CardDavTests
{
    /// <summary>
    /// Bob owns nothing, so his calls show what a non-owner gets back.
    /// </summary>
    private const string Ann = "7", Bob = "8";

    private static async Task<(WebApplication App, CardDavDataService CardDav)> StartAsync()
    {
        var app = TestHost.Build("--MailServer:Imap:Enabled=false");
        var db = app.Services.GetRequiredService<DbCentre>();
        foreach (var type in new[] { typeof(AddressBook), typeof(Contact) })
            await db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        return (app, app.Services.GetRequiredService<CardDavDataService>());
    }

    [Fact]
    public async Task Address_books_and_contacts_are_created_read_updated_searched_and_deleted_by_their_owner()
    {
        var (app, cardDav) = await StartAsync();
        await using var _ = app;
        var friends = await cardDav.CreateAddressBookAsync(Ann, "Friends");
        var work = await cardDav.CreateAddressBookAsync(Ann, "Work", "colleagues");
        // The first book is the default and the second is not, listed in creation order as
        // asserted.
        Assert.Equal([("Friends", true), ("Work", false)], (await cardDav.GetUserAddressBooksAsync(Ann)).Select(b => (b.Name, b.IsDefault)));
        Assert.Null(await cardDav.GetAddressBookAsync(work.Id.ToString(), Bob));
        Assert.True(await cardDav.UpdateAddressBookAsync(work.Id.ToString(), Ann, new AddressBook { Name = "Office", Description = "colleagues" }));
        Assert.Equal("Office", (await cardDav.GetAddressBookAsync(work.Id.ToString(), Ann)).Name);

        var ada = await cardDav.CreateContactAsync(work.Id.ToString(), Ann, new Contact { FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.org" });
        await cardDav.CreateContactAsync(work.Id.ToString(), Ann, new Contact { FirstName = "Alan", LastName = "Turing", Email = "alan@example.org" });
        // Bob's create in Ann's book returns null rather than adding the contact.
        Assert.Null(await cardDav.CreateContactAsync(work.Id.ToString(), Bob, new Contact { FirstName = "Eve" }));
        Assert.True(ada.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        // The update replaces the contact with the given object, which here adds a phone number.
        Assert.True(await cardDav.UpdateContactAsync(ada.Id.ToString(), Ann, new Contact { FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.org", Phone = "+44 1" }));
        Assert.Equal("+44 1", (await cardDav.GetContactAsync(ada.Id.ToString(), Ann)).Phone);
        Assert.Null(await cardDav.GetContactAsync(ada.Id.ToString(), Bob));
        // "LOVE" finds Lovelace, so the search ignores case and matches inside the last name.
        Assert.Equal(["Ada"], (await cardDav.SearchContactsAsync(work.Id.ToString(), Ann, "LOVE")).Select(c => c.FirstName));
        Assert.Equal(2, await cardDav.GetContactCountAsync(work.Id.ToString(), Ann));
        // The lookup by email takes no address book and ignores the case of "ADA".
        Assert.Single(await cardDav.GetContactsByEmailAsync("ADA@example.org", Ann));

        Assert.False(await cardDav.DeleteContactAsync(ada.Id.ToString(), Bob));
        Assert.True(await cardDav.DeleteContactAsync(ada.Id.ToString(), Ann));
        Assert.Equal(["Alan"], (await cardDav.GetAddressBookContactsAsync(work.Id.ToString(), Ann)).Select(c => c.FirstName));
        // a book goes with its contacts; the only default book stays
        Assert.True(await cardDav.DeleteAddressBookAsync(work.Id.ToString(), Ann));
        // Alan's email finds nothing after the book delete, which shows the book's contacts were
        // removed with it.
        Assert.Empty(await cardDav.GetContactsByEmailAsync("alan@example.org", Ann));
        // "Friends" is now Ann's only book and the default one, so its delete returns false.
        Assert.False(await cardDav.DeleteAddressBookAsync(friends.Id.ToString(), Ann));
    }

    [Fact]
    public async Task VCards_with_typed_properties_are_read_and_written_back_whole()
    {
        var (app, cardDav) = await StartAsync();
        await using var _ = app;
        var book = await cardDav.CreateAddressBookAsync(Ann, "Friends");
        const string vCard = "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:grace-1\r\nN:Hopper;Grace;;;\r\nFN:Grace Brewster Hopper\r\n" +
                             "EMAIL;TYPE=INTERNET,WORK:grace@example.org\r\nTEL;TYPE=CELL:+1 555 0100\r\nORG:Navy\r\n" +
                             "ADR;TYPE=WORK:;;1 Navy Way;Arlington;VA;22201;USA\r\nEND:VCARD\r\n";

        // N gives the last and first name. EMAIL, TEL and ORG map across despite their TYPE
        // parameters. ADR's street, city, region, postal code and country fill the address fields.
        var grace = await cardDav.CreateContactFromVCardAsync(book.Id.ToString(), Ann, vCard);
        Assert.Equal(("Grace", "Hopper", "grace@example.org", "+1 555 0100", "Navy"), (grace.FirstName, grace.LastName, grace.Email, grace.Phone, grace.Company));
        Assert.Equal(("1 Navy Way", "Arlington", "VA", "22201", "USA"), (grace.Address, grace.City, grace.State, grace.PostalCode, grace.Country));

        // A contact with only an email exports with an empty structured name.
        await cardDav.CreateContactAsync(book.Id.ToString(), Ann, new Contact { Email = "anon@example.org" });
        var exported = await cardDav.GetAddressBookAsVCardAsync(book.Id.ToString(), Ann);
        // Splitting on BEGIN:VCARD gives one more piece than there are cards, so subtracting one
        // counts the cards.
        Assert.Equal(2, exported.Split("BEGIN:VCARD").Length - 1);
        Assert.DoesNotContain("\n\n", exported.Replace("\r", ""));
        Assert.Contains("N:Hopper;Grace;;;", exported);
        Assert.Contains("N:;;;;", exported); // the structured name is written even when empty
        // Cuts the text at the first END:VCARD and appends it again, so only Grace's card,
        // exported first, is imported.
        var back = await cardDav.CreateContactFromVCardAsync(book.Id.ToString(), Ann, exported.Split("END:VCARD")[0] + "END:VCARD");
        Assert.Equal(("Grace", "Hopper", "grace@example.org"), (back.FirstName, back.LastName, back.Email));
    }
}

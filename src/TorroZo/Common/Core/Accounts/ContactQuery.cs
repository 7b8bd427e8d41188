namespace TorroZo.Common.Core.Accounts;

/// <summary>Contacts by id (all when no id is given)</summary>
public class ContactQuery
{
    public DbObjectId? ContactId { get; set; }
}

namespace TorroZo.Common.Restme;

/// <summary>
/// The collection attribute of the older records: a DbCollection under its former name
/// </summary>
public class RestmeDbCollectionAttribute : TorroZo.Data.DbCollectionAttribute
{
    public RestmeDbCollectionAttribute(string collectionName) : base(collectionName)
    {
    }
}

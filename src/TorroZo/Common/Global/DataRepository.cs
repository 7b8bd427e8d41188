namespace TorroZo.Common.Global;

/// <summary>
/// Base of the classes that are built from the framework core and read the application database through it
/// </summary>
public abstract class DataRepository
{
    protected DataRepository(OeCore oeCore)
    {
        DbCentre = new TorroZo.Data.Repositories.DbCentre(oeCore.Configuration);
    }

    protected TorroZo.Data.Repositories.DbCentre DbCentre { get; }
}

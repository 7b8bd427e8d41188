namespace TorroZo.Data.Repositories.Restme;

/// <summary>
/// The population repository on the application's database centre
/// </summary>
public class DataPopulationRepository : TorroZo.Data.Platform.Restme.DataPopulationRepository<TorroZo.Data.Repositories.DbCentre>
{
    public DataPopulationRepository(TorroZo.Data.Repositories.DbCentre dbCentre) : base(dbCentre)
    {
    }
}

using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Restme;

namespace TorroZo.Services.Restme;

/// <summary>
/// The population service on the application's database centre
/// </summary>
public class DataPopulationService : TorroZo.Services.Platform.Restme.DataPopulationService<TorroZo.Data.Repositories.DbCentre>
{
    public DataPopulationService(DataPopulationRepository repository, ILogger<DataPopulationService> logger) : base(repository, logger)
    {
    }
}

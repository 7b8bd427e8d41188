using Microsoft.Data.SqlClient;

namespace TorroZo.Data.Repositories.Platform;

/// <summary>
/// Probes of the core SQL database
/// </summary>
public class HealthCheckRepository
{
    private readonly OeCore _oeCore;

    public HealthCheckRepository(OeCore oeCore)
    {
        _oeCore = oeCore;
    }

    /// <summary>True when a trivial SELECT answers its one row</summary>
    public async Task<bool> SelectQueryCheckAsync()
    {
        await using var connection = new SqlConnection(_oeCore.DatabasesCoreDbConnectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand("SELECT 1", connection);
        return Equals(await command.ExecuteScalarAsync(), 1);
    }
}

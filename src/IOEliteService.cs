namespace TorroZo.Services
{
    /// <summary>
    /// Marks a service that the start finds with TorroZoService.LoadTorroZoServiceTypes and registers
    /// </summary>
    public interface IOEliteService
    {
    }

    /// <summary>
    /// Keeps an IOEliteService out of discovery: the start registers it by hand
    /// </summary>
    public interface IDisableAssemblyLoad
    {
    }
}

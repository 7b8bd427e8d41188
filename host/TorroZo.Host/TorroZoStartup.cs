using System.Reflection;
using TorroZo.Common.Configuration;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using TorroZo.Services;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Host;

/// <summary>
/// The program's start: configuration, registration of everything in the build, and the app the tests use too
/// </summary>
public static class TorroZoStartup
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.UseKortexBootstrap();
        builder.Services.AddTorroZo(builder.Configuration);
        return builder.Build();
    }

    public static IServiceCollection AddTorroZo(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMemoryCache();
        services.AddHttpClient();
        services.AddSingleton<TorroZo.Data.Repositories.DbCentre>();
        services.AddSingleton<MongoDbCentre>(sp => sp.GetRequiredService<TorroZo.Data.Repositories.DbCentre>());
        services.AddSingleton<TorroZo.Data.DbCentre>(sp => sp.GetRequiredService<TorroZo.Data.Repositories.DbCentre>());
        services.AddSingleton<OeCore>();
        services.AddSingleton(typeof(TorroZo.Data.Platform.Restme.DataPopulationRepository<>));
        foreach (var repository in typeof(OeCore).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }
                     && t.Namespace?.StartsWith("TorroZo.Data.Repositories") == true && t.Name.EndsWith("Repository")))
            services.AddSingleton(repository);

        services.AddModelTransformationWithAutoDiscovery();
        services.AddKortexConfigurationRefresh(configuration);

        foreach (var type in TorroZoService.LoadTorroZoServiceTypes())
            AddService(services, type);
        return services;
    }

    /// <summary>Registers a service as itself and as each of its own interfaces, unless something registered it already</summary>
    private static void AddService(IServiceCollection services, Type type)
    {
        if (services.Any(d => d.ServiceType == type || d.ImplementationType == type))
            return;
        var interfaces = type.GetInterfaces().Where(i => i != typeof(IOEliteService) && i.Namespace?.StartsWith("TorroZo") == true);
        if (type.IsGenericTypeDefinition)
        {
            services.AddSingleton(type);
            foreach (var service in interfaces.Where(i => i.IsGenericType && i.GetGenericArguments().All(a => a.IsGenericParameter)))
                services.AddSingleton(service.GetGenericTypeDefinition(), type);
            return;
        }
        services.AddSingleton(type);
        foreach (var service in interfaces)
            services.AddSingleton(service, sp => sp.GetRequiredService(type));
    }
}

using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds model transformation services with automatic discovery and registration of transformers.
    /// This method will automatically scan for all classes implementing IModelTransformer and register them.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="discoveryOptions">Optional configuration for transformer discovery. If null, uses default options that scan TorroZo assemblies.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddModelTransformationWithAutoDiscovery(
        this IServiceCollection           services,
        TransformerDiscoveryOptions?      discoveryOptions = null)
    {
        // Core services
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        services.AddSingleton<ITransformerDiscoveryService, TransformerDiscoveryService>();
        
        // Auto-registration service that runs on startup
        services.AddHostedService<TransformerAutoRegistrationService>(provider => 
            new TransformerAutoRegistrationService(
                provider.GetRequiredService<IModelTransformationService>(),
                provider.GetRequiredService<ITransformerDiscoveryService>(),
                discoveryOptions ?? TransformerDiscoveryOptions.Default,
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<TransformerAutoRegistrationService>>())); 
            
        return services;
    }
    
    /// <summary>
    /// Adds model transformation services without automatic discovery. 
    /// Transformers must be manually registered using the IModelTransformationService.RegisterTransformer method.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddModelTransformation(this IServiceCollection services)
    {
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        services.AddSingleton<ITransformerDiscoveryService, TransformerDiscoveryService>();
        return services;
    }

    /// <summary>
    /// Registers a specific transformer type in the service collection.
    /// This is a helper method to simplify transformer registration.
    /// </summary>
    /// <typeparam name="TTransformer">The transformer type to register.</typeparam>
    /// <param name="services">The service collection to add the transformer to.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddModelTransformer<TTransformer>(this IServiceCollection services)
        where TTransformer : class, IModelTransformer, new()
    {
        services.AddSingleton<TTransformer>(provider =>
        {
            var service     = provider.GetRequiredService<IModelTransformationService>();
            var transformer = new TTransformer();
            
            service.RegisterTransformer(transformer);
            return transformer;
        });
        
        return services;
    }

    /// <summary>
    /// Discovers and registers all available transformers after the service provider is built.
    /// Call this manually if you want to register transformers at a specific point in your application startup.
    /// </summary>
    /// <param name="serviceProvider">The service provider.</param>
    /// <param name="discoveryOptions">Optional transformer discovery configuration. If null, uses default options that scan TorroZo assemblies.</param>
    /// <returns>Task that completes when discovery and registration is finished.</returns>
    public static async Task DiscoverAndRegisterTransformersAsync(
        this IServiceProvider         serviceProvider,
        TransformerDiscoveryOptions?  discoveryOptions = null)
    {
        var transformationService = serviceProvider.GetRequiredService<IModelTransformationService>();
        var discoveryService      = serviceProvider.GetRequiredService<ITransformerDiscoveryService>();
        
        await discoveryService.DiscoverAndRegisterTransformersAsync(transformationService, discoveryOptions ?? TransformerDiscoveryOptions.Default);
    }
}

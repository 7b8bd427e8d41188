using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Hosted service that automatically discovers and registers transformers on application startup
/// </summary>
public class TransformerAutoRegistrationService : IHostedService
{
    private readonly IModelTransformationService                     _transformationService;
    private readonly ITransformerDiscoveryService                    _discoveryService;
    private readonly TransformerDiscoveryOptions                     _discoveryOptions;
    private readonly ILogger<TransformerAutoRegistrationService> _logger;

    public TransformerAutoRegistrationService(
        IModelTransformationService                        transformationService,
        ITransformerDiscoveryService                       discoveryService,
        TransformerDiscoveryOptions                        discoveryOptions,
        ILogger<TransformerAutoRegistrationService>        logger)
    {
        _transformationService = transformationService;
        _discoveryService      = discoveryService;
        _discoveryOptions      = discoveryOptions;
        _logger                = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting automatic transformer discovery and registration...");
        
        try
        {
            var startTime = DateTime.UtcNow;
            await _discoveryService.DiscoverAndRegisterTransformersAsync(_transformationService, _discoveryOptions);
            var elapsed = DateTime.UtcNow - startTime;
            
            _logger.LogInformation("Transformer auto-registration completed in {ElapsedMs}ms", 
                elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to auto-register transformers during startup");
            if (_discoveryOptions.ThrowOnInstantiationErrors)
                throw;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Stopping transformer auto-registration service");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Options for controlling transformer discovery and registration
/// </summary>
public class TransformerDiscoveryOptions
{
    /// <summary>
    /// Default transformer discovery options that scan all TorroZo assemblies
    /// </summary>
    public static TransformerDiscoveryOptions Default => new();

    /// <summary>
    /// Configure to scan specific assemblies only
    /// </summary>
    public static TransformerDiscoveryOptions ForAssemblies(params Assembly[] assemblies)
    {
        return new TransformerDiscoveryOptions
        {
            AssembliesToScan = assemblies,
            AutoDiscoverAssemblies = false
        };
    }

    /// <summary>
    /// Configure to include specific transformer types only
    /// </summary>
    public static TransformerDiscoveryOptions ForTypes(params Type[] types)
    {
        return new TransformerDiscoveryOptions
        {
            IncludeTransformerTypes = types,
            AutoDiscoverAssemblies = false
        };
    }

    /// <summary>
    /// Specific assemblies to scan for transformers. If empty, will auto-discover assemblies.
    /// </summary>
    public IEnumerable<Assembly> AssembliesToScan { get; set; } = Enumerable.Empty<Assembly>();
    
    /// <summary>
    /// Assembly name patterns to include in scanning (supports wildcards *)
    /// </summary>
    public IEnumerable<string> IncludeAssemblyPatterns { get; set; } = new[] { "TorroZo.*" };
    
    /// <summary>
    /// Assembly name patterns to exclude from scanning (supports wildcards *)
    /// </summary>
    public IEnumerable<string> ExcludeAssemblyPatterns { get; set; } = Enumerable.Empty<string>();
    
    /// <summary>
    /// Specific transformer types to include. If empty, all discovered types will be considered.
    /// </summary>
    public IEnumerable<Type> IncludeTransformerTypes { get; set; } = Enumerable.Empty<Type>();
    
    /// <summary>
    /// Transformer types to exclude from registration
    /// </summary>
    public IEnumerable<Type> ExcludeTransformerTypes { get; set; } = Enumerable.Empty<Type>();
    
    /// <summary>
    /// Include namespaces that match these patterns
    /// </summary>
    public IEnumerable<string> IncludeNamespacePatterns { get; set; } = Enumerable.Empty<string>();
    
    /// <summary>
    /// Exclude namespaces that match these patterns
    /// </summary>
    public IEnumerable<string> ExcludeNamespacePatterns { get; set; } = Enumerable.Empty<string>();
    
    /// <summary>
    /// Whether to automatically discover assemblies from the calling application. Default is true.
    /// </summary>
    public bool AutoDiscoverAssemblies { get; set; } = true;
    
    /// <summary>
    /// Whether to include internal classes. Default is true.
    /// </summary>
    public bool IncludeInternalTypes { get; set; } = true;
    
    /// <summary>
    /// Whether to include abstract classes. Default is false.
    /// </summary>
    public bool IncludeAbstractTypes { get; set; } = false;
    
    /// <summary>
    /// Optional custom filter function that can make additional registration decisions.
    /// Return true to include the type, false to exclude it.
    /// </summary>
    public Func<Type, bool>? CustomFilter { get; set; }
    
    /// <summary>
    /// Whether to throw exceptions if transformer instantiation fails, or continue with other transformers. Default is false.
    /// </summary>
    public bool ThrowOnInstantiationErrors { get; set; } = false;
}

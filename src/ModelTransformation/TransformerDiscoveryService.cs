/*
 * Finds model transformer classes by reflection and registers one instance of each with a given
 * transformation service. Candidates come from the chosen assemblies plus any explicitly listed
 * types. IsWanted then applies the option filters, and each remaining type is created through its
 * parameterless constructor. Creation failures are logged and skipped unless the options ask for
 * them to be thrown.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Finds the transformer classes in the scanned assemblies and registers an instance of each
/// </summary>
public interface ITransformerDiscoveryService
{
    Task DiscoverAndRegisterTransformersAsync(IModelTransformationService transformationService, TransformerDiscoveryOptions options);
}

public class TransformerDiscoveryService : ITransformerDiscoveryService
{
    private readonly ILogger<TransformerDiscoveryService> _logger;

    public TransformerDiscoveryService(ILogger<TransformerDiscoveryService> logger)
    {
        _logger = logger;
    }

    public Task DiscoverAndRegisterTransformersAsync(IModelTransformationService transformationService, TransformerDiscoveryOptions options)
    {
        // Listed types are appended to the scanned ones and Distinct drops a type found both ways,
        // so it is registered once.
        foreach (var type in GetAssemblies(options).SelectMany(GetLoadableTypes).Concat(options.IncludeTransformerTypes).Distinct()
                     .Where(t => IsWanted(t, options)))
        {
            try
            {
                // nonPublic: true lets a private or internal parameterless constructor be used; a
                // type without one throws and lands in the catch.
                transformationService.RegisterTransformer((IModelTransformer)Activator.CreateInstance(type, nonPublic: true)!);
                _logger.LogDebug("Registered transformer {TransformerType}", type.FullName);
            }
            catch (Exception ex)
            {
                // With ThrowOnInstantiationErrors the first failure stops discovery, and
                // transformers registered before it stay registered.
                if (options.ThrowOnInstantiationErrors)
                    throw;
                _logger.LogWarning(ex, "Could not create transformer {TransformerType}", type.FullName);
            }
        }
        return Task.CompletedTask;
    }

    private static IEnumerable<Assembly> GetAssemblies(TransformerDiscoveryOptions options)
    {
        // Explicit assemblies take precedence: the auto-discovery flag and the assembly patterns
        // are then ignored.
        if (options.AssembliesToScan.Any())
            return options.AssembliesToScan;
        if (!options.AutoDiscoverAssemblies)
            return Enumerable.Empty<Assembly>();
        return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic &&
            options.IncludeAssemblyPatterns.Any(p => Matches(a.GetName().Name, p)) &&
            !options.ExcludeAssemblyPatterns.Any(p => Matches(a.GetName().Name, p)));
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the ones that did load are still scanned.
            return ex.Types.Where(t => t != null)!;
        }
    }

    private static bool IsWanted(Type type, TransformerDiscoveryOptions options)
    {
        if (!type.IsClass || type.ContainsGenericParameters || !typeof(IModelTransformer).IsAssignableFrom(type))
            return false;
        if (type.IsAbstract && !options.IncludeAbstractTypes)
            return false;
        if (!type.IsPublic && !type.IsNestedPublic && !options.IncludeInternalTypes)
            return false;
        // A non-empty include list works as an allow-list: scanned types not in it are dropped.
        if (options.IncludeTransformerTypes.Any() && !options.IncludeTransformerTypes.Contains(type))
            return false;
        if (options.ExcludeTransformerTypes.Contains(type))
            return false;
        if (options.IncludeNamespacePatterns.Any() && !options.IncludeNamespacePatterns.Any(p => Matches(type.Namespace, p)))
            return false;
        if (options.ExcludeNamespacePatterns.Any(p => Matches(type.Namespace, p)))
            return false;
        return options.CustomFilter?.Invoke(type) ?? true;
    }

    /// <summary>
    /// Patterns are matched against the whole name, ignoring case, with * as the only wildcard:
    /// "TorroZo.*" matches "torrozo.Services" but not "TorroZo"; a null name, as for a type in the
    /// global namespace, never matches.
    /// </summary>
    private static bool Matches(string? name, string pattern) =>
        name != null && Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

public class ModelTransformationService : IModelTransformationService, IOEliteService
{
    private readonly ConcurrentDictionary<Type, List<IModelTransformer>> _transformers;
    private readonly ConcurrentDictionary<Type, List<IModelTransformer>> _enhancedTransformers;
    private readonly object _lockObject = new();

    public ModelTransformationService()
    {
        _transformers = new ConcurrentDictionary<Type, List<IModelTransformer>>();
        _enhancedTransformers = new ConcurrentDictionary<Type, List<IModelTransformer>>();
    }

    public void RegisterTransformer(IModelTransformer transformer)
    {
        if (transformer == null)
            throw new ArgumentNullException(nameof(transformer));

        var entityType = transformer.EntityType;

        // Register for the primary entity type
        _transformers.AddOrUpdate(
            entityType,
            new List<IModelTransformer> { transformer },
            (key, existing) =>
            {
                lock (_lockObject)
                {
                    existing.Add(transformer);
                    existing.Sort((a, b) => b.Priority.CompareTo(a.Priority));
                    return existing;
                }
            });

        // Also register for any additional supported types if this is an enhanced transformer
        try
        {
            var supportedTypes = transformer.GetSupportedTypes();
            foreach (var supportedType in supportedTypes)
            {
                if (supportedType == entityType) continue; // Skip the primary type

                _enhancedTransformers.AddOrUpdate(
                    supportedType,
                    new List<IModelTransformer> { transformer },
                    (key, existing) =>
                    {
                        lock (_lockObject)
                        {
                            existing.Add(transformer);
                            existing.Sort((a, b) => b.Priority.CompareTo(a.Priority));
                            return existing;
                        }
                    });
            }
        }
        catch
        {
            // If enhanced features fail, continue with basic registration
        }
    }

    public object Transform(object obj, TransformationContext context)
    {
        if (obj == null)
            return null;

        var objectType = obj.GetType();

        // Try enhanced transformers first (for wrapped objects like Endpoint<T>)
        var enhancedTransformer = FindBestEnhancedTransformer(objectType, context);
        if (enhancedTransformer != null)
        {
            try
            {
                return enhancedTransformer.TransformGenericObject(obj, context) ?? obj;
            }
            catch
            {
                // Fall through to standard transformation if enhanced fails
            }
        }

        // Fall back to standard transformers
        var transformer = FindBestTransformer(objectType, context);
        if (transformer != null)
        {
            try
            {
                return transformer.TransformObject(obj, context) ?? obj;
            }
            catch
            {
                // Return original object on error
            }
        }

        return obj;
    }

    public bool CanTransform(object obj, TransformationContext context)
    {
        if (obj == null)
            return false;

        var objectType = obj.GetType();

        // Check if any enhanced transformers can handle this type
        var enhancedTransformer = FindBestEnhancedTransformer(objectType, context);
        if (enhancedTransformer != null)
            return true;

        // Fall back to standard transformers
        var transformer = FindBestTransformer(objectType, context);
        return transformer != null;
    }

    public IEnumerable<IModelTransformer> GetTransformersForType(Type entityType)
    {
        if (!_transformers.TryGetValue(entityType, out var transformers))
            return Enumerable.Empty<IModelTransformer>();

        lock (_lockObject)
        {
            return transformers.ToList();
        }
    }

    public void UnregisterTransformersForType(Type entityType)
    {
        if (_transformers.TryRemove(entityType, out var removed))
            lock (_lockObject)
                foreach (var enhanced in _enhancedTransformers.Values)
                    enhanced.RemoveAll(removed.Contains);
    }

    /// <summary>
    /// Find the best standard transformer for a given type 
    /// </summary>
    private IModelTransformer FindBestTransformer(Type objectType, TransformationContext context)
    {
        // Try exact type match first
        if (_transformers.TryGetValue(objectType, out var exactTransformers))
        {
            var transformer = exactTransformers.FirstOrDefault(t => t.CanHandle(context));
            if (transformer != null)
                return transformer;
        }

        // Try base type
        var baseType = objectType.BaseType;
        while (baseType != null)
        {
            if (_transformers.TryGetValue(baseType, out var baseTransformers))
            {
                var transformer = baseTransformers.FirstOrDefault(t => t.CanHandle(context));
                if (transformer != null)
                    return transformer;
            }
            baseType = baseType.BaseType;
        }

        // Try interfaces
        foreach (var interfaceType in objectType.GetInterfaces())
        {
            if (_transformers.TryGetValue(interfaceType, out var interfaceTransformers))
            {
                var transformer = interfaceTransformers.FirstOrDefault(t => t.CanHandle(context));
                if (transformer != null)
                    return transformer;
            }
        }

        return null;
    }

    /// <summary>
    /// Find the best enhanced transformer that can handle generic types
    /// </summary>
    private IModelTransformer FindBestEnhancedTransformer(Type objectType, TransformationContext context)
    {
        // Try exact type match in enhanced transformers first
        if (_enhancedTransformers.TryGetValue(objectType, out var enhancedTransformers))
        {
            var transformer = enhancedTransformers.FirstOrDefault(t => t.CanHandleType(objectType, context));
            if (transformer != null)
                return transformer;
        }

        // Try to find transformers that can handle generic types like Endpoint<T>
        // Check all registered enhanced transformers to see if any can handle this generic type
        foreach (var typeTransformers in _enhancedTransformers.Values)
        {
            foreach (var transformer in typeTransformers)
            {
                try
                {
                    if (transformer.CanHandleType(objectType, context))
                        return transformer;
                }
                catch
                {
                    // Skip transformers that can't handle the type properly
                }
            }
        }

        // Try generic type definition match (e.g., for Endpoint<T> -> Endpoint<Device> where Device is registered)
        if (objectType.IsGenericType)
        {
            var genericTypeDefinition = objectType.GetGenericTypeDefinition();
            var genericArguments = objectType.GetGenericArguments();

            // If this is a generic wrapper like Endpoint<Device>, try to find transformers for the inner type (Device)
            if (genericArguments.Length > 0)
            {
                var innerType = genericArguments[0];
                if (_enhancedTransformers.TryGetValue(innerType, out var innerTransformers))
                {
                    var transformer = innerTransformers.FirstOrDefault(t =>
                    {
                        try
                        {
                            return t.CanHandleType(objectType, context);
                        }
                        catch
                        {
                            return false;
                        }
                    });
                    if (transformer != null)
                        return transformer;
                }
            }
        }

        // Try base type in enhanced transformers  
        var baseType = objectType.BaseType;
        while (baseType != null)
        {
            if (_enhancedTransformers.TryGetValue(baseType, out var baseTransformers))
            {
                var transformer = baseTransformers.FirstOrDefault(t =>
                {
                    try
                    {
                        return t.CanHandleType(objectType, context); // Pass the actual type, not base type
                    }
                    catch
                    {
                        return false;
                    }
                });
                if (transformer != null)
                    return transformer;
            }
            baseType = baseType.BaseType;
        }

        // Try interfaces in enhanced transformers
        foreach (var interfaceType in objectType.GetInterfaces())
        {
            if (_enhancedTransformers.TryGetValue(interfaceType, out var interfaceTransformers))
            {
                var transformer = interfaceTransformers.FirstOrDefault(t =>
                {
                    try
                    {
                        return t.CanHandleType(objectType, context);
                    }
                    catch
                    {
                        return false;
                    }
                });
                if (transformer != null)
                    return transformer;
            }
        }

        return null;
    }
}

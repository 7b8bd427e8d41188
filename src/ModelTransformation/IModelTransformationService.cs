using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Service for managing model transformations
/// </summary>
public interface IModelTransformationService
{
    /// <summary>
    /// Register a transformer for automatic transformations
    /// </summary>
    /// <param name="transformer">Transformer to register</param>
    void RegisterTransformer(IModelTransformer transformer);
    
    /// <summary>
    /// Transform an object using applicable transformers
    /// </summary>
    /// <param name="obj">Object to transform</param>
    /// <param name="context">Transformation context</param>
    /// <returns>Transformed object</returns>
    object? Transform(object? obj, TransformationContext context);
    
    /// <summary>
    /// Check if an object can be transformed in the given context
    /// </summary>
    /// <param name="obj">Object to check</param>
    /// <param name="context">Transformation context</param>
    /// <returns>True if transformation is possible</returns>
    bool CanTransform(object? obj, TransformationContext context);
    
    /// <summary>
    /// Get all transformers for a specific entity type
    /// </summary>
    /// <param name="entityType">Entity type</param>
    /// <returns>Applicable transformers</returns>
    IEnumerable<IModelTransformer> GetTransformersForType(Type entityType);
    
    /// <summary>
    /// Unregister all transformers for a specific entity type
    /// </summary>
    /// <param name="entityType">Entity type</param>
    void UnregisterTransformersForType(Type entityType);
}

namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// A transformer that reshapes objects of one entity type (and, for enhanced transformers, of the other types it supports)
/// </summary>
public interface IModelTransformer
{
    Type EntityType { get; }

    /// <summary>Higher runs first</summary>
    int Priority { get; }

    bool CanHandle(TransformationContext context);

    bool CanHandleType(Type type, TransformationContext context);

    IEnumerable<Type> GetSupportedTypes();

    object? TransformObject(object obj, TransformationContext context);

    object? TransformGenericObject(object obj, TransformationContext context);
}

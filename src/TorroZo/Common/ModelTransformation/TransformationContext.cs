namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// The context a transformation runs in, handed to each transformer
/// </summary>
public class TransformationContext
{
}

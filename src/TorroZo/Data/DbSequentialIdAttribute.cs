namespace TorroZo.Data;

/// <summary>
/// Records of this class get sequential numeric ids (1, 2, 3, ... per collection) instead of ObjectIds
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DbSequentialIdAttribute : Attribute
{
}

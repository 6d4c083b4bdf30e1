/*
 * Declares a lookup from an enum type name to a Type, which may be null.
 */
namespace IxvaVel.GlobalWebApis;

public interface IMetadataTypeService
{
    Type? GetEnumType(string enumTypeName);
}

/*
 * Maps the simple name of one of two known enum types to its Type with a case-sensitive match, and
 * returns null for any other name.
 */
using IxvaVel.ComponetModels;
using IxvaVel.CompositeModels;

namespace IxvaVel.GlobalWebApis;

public class GlobalMetadataTypeService : IMetadataTypeService
{
    public Type? GetEnumType(string enumTypeName)
    {
        switch (enumTypeName)
        {
            case nameof(InfraRdsType):
                return typeof(InfraRdsType);
            case nameof(LoginClientType):
                return typeof(LoginClientType);
            default:
                return null;
        }
    }
}

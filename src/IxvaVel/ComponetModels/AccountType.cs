/*
 * Kind of signed-in account, parsed from the "atype" claim by MeldeZoIdentity.
 */
namespace IxvaVel.ComponetModels;

public enum AccountType
{
    Administrator = 1,
    Tenant = 2
}

/*
 * Subsystems; their names key tenant connection strings and API-document routes.
 */
namespace IxvaVel.ComponetModels;

public enum SubSystemCode
{
    Center = 1,
    Tenant = 2,
    Ops = 3,
    Merchant = 4,
    Consumer = 5
}

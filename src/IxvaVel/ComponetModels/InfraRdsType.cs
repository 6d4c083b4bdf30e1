/*
 * Database engine, returned with the connection string by IDbConnectionStringManager.
 */
namespace IxvaVel.ComponetModels;

public enum InfraRdsType
{
    PostgreSql = 1,
    MySql = 2
}

/*
 * Lists two data access layer kinds with explicit values 1 and 2.
 */
namespace IxvaVel.DbUtils;

public enum DataAccessLayerType
{
    EF = 1,
    Dapper =2
}

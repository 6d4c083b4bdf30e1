/*
 * Maps a database type name, ignoring case, to InfraRdsType.
 */
namespace IxvaVel.DbUtils
{
    using System;
    using IxvaVel.ComponetModels;

    public class DbTypeParser
    {
        public static InfraRdsType Parser(string dbType)
        {
            // Null, empty or unknown names fall back to PostgreSql.
            if (!Enum.TryParse<InfraRdsType>(dbType, ignoreCase: true, out var r))
            {
                r = InfraRdsType.PostgreSql;
            }
            return r;
        }
    }
}

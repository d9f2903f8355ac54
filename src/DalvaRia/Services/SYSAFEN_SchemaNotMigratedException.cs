/*
 * Carries a schema name along with the message and an optional inner exception, so a catcher can
 * tell which schema is meant.
 */
using System;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services
{
    public sealed class SYSAFEN_SchemaNotMigratedException : Exception
    {
        public string SchemaName { get; }

        public SYSAFEN_SchemaNotMigratedException(string schemaName, string message, Exception innerException = null)
            : base(message, innerException)
        {
            SchemaName = schemaName;
        }
    }
}

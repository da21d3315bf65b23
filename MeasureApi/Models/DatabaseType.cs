/*
 * Names the seven database engines a connection can target, numbered from zero.
 */
namespace MeasureApi.Models;

public enum DatabaseType
{
    PostgreSQL,
    MySQL,
    SQLServer,
    OracleDB,
    Odbc,
    Firebird,
    SAPHANA
}

/*
 * Picks the database engine for a DatabaseType by resolving its concrete engine class from the
 * dependency injection container. A null type and any unlisted enum value both throw
 * NotSupportedException.
 */
using Microsoft.Extensions.DependencyInjection;
using MeasureApi.Models;
using MeasureApi.Services.Database.Engines;

namespace MeasureApi.Services.Database;

public static class DatabaseEngineFactory
{
    public static IDatabaseEngine Get(DatabaseType? databaseType, IServiceProvider serviceProvider)
    {
        // A null type is rejected before the switch, so the switch only sees real enum values.
        if (!databaseType.HasValue)
        {
            throw new NotSupportedException($"Tipo de banco de dados não suportado: {databaseType}");
        }

        // GetRequiredService throws InvalidOperationException when a concrete engine class is not
        // registered under its own type. The container registration decides whether a call returns
        // a shared or a new instance.
        return databaseType.Value switch
        {
            DatabaseType.SQLServer => serviceProvider.GetRequiredService<SqlServerDatabaseEngine>(),
            DatabaseType.PostgreSQL => serviceProvider.GetRequiredService<PostgresDatabaseEngine>(),
            DatabaseType.MySQL => serviceProvider.GetRequiredService<MySqlDatabaseEngine>(),
            DatabaseType.OracleDB => serviceProvider.GetRequiredService<OracleDatabaseEngine>(),
            DatabaseType.Odbc => serviceProvider.GetRequiredService<OdbcDatabaseEngine>(),
            DatabaseType.Firebird => serviceProvider.GetRequiredService<FirebirdDatabaseEngine>(),
            DatabaseType.SAPHANA => serviceProvider.GetRequiredService<SapHanaDatabaseEngine>(),
            _ => throw new NotSupportedException($"Tipo de banco de dados não suportado: {databaseType}")
        };
    }
}

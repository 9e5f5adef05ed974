/*
 * Runs CRUD and paged reads for entity type T against per-tenant SQL Server databases through
 * stored procedures named dbo.usp_{type name}_{operation}, such as dbo.usp_Patient_Get. Each call
 * opens its own connection from the current tenant's connection string, passes @UserID and loads
 * the result rows into a DataTable, which ReadRows or ReadRow turn into entities via
 * MapFromDataRow. Writes stamp the audit fields first and expect the procedure to return the
 * written rows.
 */
using Dx.Api.Domain;
using Dx.Api.Domain.Configuration.AppSetting;
using Dx.Api.Domain.Exceptions;
using Dx.Api.Domain.Extensions;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Dx.Api.Data.Sql;

public class EntityRepository<T> : IEntityRepository<T> where T : Entity
{
    private readonly string _entityName;
     private readonly IDictionary<string, TenantConfiguration> _tenants;
   
    public EntityRepository(IDictionary<string, TenantConfiguration> tenants)
    {
        _tenants = tenants;
        _entityName = typeof(T).Name;
    }
    /// <summary>
    /// Resolved on every access, so one repository instance serves whichever tenant TenantContext
    /// holds at call time; an unset tenant throws, and a name missing from the dictionary fails at
    /// the indexer.
    /// </summary>
    private DatabaseConfiguration DbConfig
    {
        get
        {
            var currentTenant = TenantContext.CurrentTenant ?? throw new Exception("Tenant not resolved yet.");
            return _tenants[currentTenant].Database;
        }
    }

    public async Task<T> Insert(T entity, string userId)
    {
        entity.CreatedBy = userId;
        // Created and last-updated values come from separate DateTime.UtcNow reads, so they can
        // differ slightly.
        entity.CreatedDate = DateTime.UtcNow;
        entity.LastUpdatedBy = userId;
        entity.LastUpdated = DateTime.UtcNow;
        var dt = await ExecuteAsync($"dbo.usp_{_entityName}_Insert", entity, userId);
        // The procedure must select the inserted row; an empty result becomes an
        // IntegrationException rather than a null return.
        return ReturnSingleRow(dt) ?? throw new IntegrationException("Inserted SQL record not returned from stored procedure");
    }
    public async Task<List<T>> InsertRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters)
    {
        entities.ForEach(entity =>
        {
            entity.CreatedBy = userId;
            entity.CreatedDate = DateTime.UtcNow;
            entity.LastUpdatedBy = userId;
            entity.LastUpdated = DateTime.UtcNow;
        });
        // The entity list becomes a table-valued parameter whose parameter name and SQL type name
        // are both tvpName, so the caller must pass the name of the user-defined table type the
        // procedure expects.
        var dataTable = entities.ToDataTable();
        using var conn = new SqlConnection(DbConfig.ConnectionString);
        using var cmd = new SqlCommand($"dbo.usp_{_entityName}_InsertRange", conn)
        {
            CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.Add(new SqlParameter($"@{tvpName}", SqlDbType.Structured)
        {
            TypeName = tvpName,
            Value = dataTable
        });

        if (parameters != null)
        {
            foreach (var p in parameters)
                cmd.Parameters.Add(p);
        }

        cmd.Parameters.Add(new SqlParameter("@UserID", userId));

        await conn.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();
        var insertedRecordTable = new DataTable();
        insertedRecordTable.Load(reader);
        // The result is whatever rows the procedure selects, not the input list.
        return ReadRows(insertedRecordTable);
    }

    public async Task<T> Update(T entity, string userId)
    {
        entity.LastUpdatedBy = userId;
        entity.LastUpdated = DateTime.UtcNow;
        var dt = await ExecuteAsync($"dbo.usp_{_entityName}_Update", entity, userId);
        return ReturnSingleRow(dt) ?? throw new IntegrationException("Updated SQL record not returned from stored procedure");
    }
    public async Task<bool> Delete(int id, string userId)
    {
        var dt = await ExecuteQueryAsync($"dbo.usp_{_entityName}_Delete", userId, new SqlParameter("@ID", id));
        // Deletion counts as successful only when the procedure returns at least one row;
        // CachedRepository uses this result to decide whether to invalidate.
        return dt.Rows.Count > 0;
    }
	
    public async Task<List<T>> Get(string userId)
    {
        var dt = await ExecuteQueryAsync($"dbo.usp_{_entityName}_Get", userId);
        return ReadRows(dt);
    }

    public async Task<T?> GetById(int id, string userId)
    {
        // Shares the _Get procedure with the list reads; passing @ID is what narrows it, and only
        // the first returned row is used.
        var dt = await ExecuteQueryAsync($"dbo.usp_{_entityName}_Get", userId, new SqlParameter("@ID", id));
        return dt.Rows.Count == 0 ? null : ReadRow(dt.Rows[0]);
    }

    public async Task<List<T>> Get(string userId, params SqlParameter[] parameters)
    {
        var dt = await ExecuteQueryAsync($"dbo.usp_{_entityName}_Get", userId, parameters);
        return ReadRows(dt);
    }

    public async Task<(List<T> Entities, string NextContinuationToken)> Get(string userId, int pageSize, string continuationToken = null, params SqlParameter[] parameters)
    {
        // A null or empty token yields no key parameters, so the procedure starts from the first
        // page; otherwise each decoded key, e.g. ContinuationToken, becomes an @-prefixed
        // parameter.
        var continuationTokenKeys = ContinuationTokenHelper.DecodeToken(continuationToken);
        var p = new List<SqlParameter>
        {
            new SqlParameter("@PageSize", pageSize)
        };
        if (continuationTokenKeys != null)
        {
            foreach (var key in continuationTokenKeys)
            {
                p.Add(new SqlParameter($"@{key.Key}", key.Value ?? DBNull.Value));
            }
        }
        p.Add(new SqlParameter("@UserID", userId));
        p.AddRange(parameters);
        // Goes through ExecuteCustom to read several result sets: the first holds the page rows,
        // the optional second a HasMoreData flag in its first row.
        var dts = await ExecuteCustom("dbo.usp_" + _entityName + "_GetPaged", p.ToArray());
        var entities = ReadRows(dts[0]);
        var next = false;
        if (dts.Count > 1)
        {
            next = Convert.ToBoolean(dts[1].Rows[0]["HasMoreData"]);
        }
        // The next token is built from the last row of this page, so the procedure must accept
        // parameters named after that entity's continuation keys; with no more data the token is
        // null.
        var nextContinuationToken = next ? ContinuationTokenHelper.CreateToken(entities.Last()) : null;
        return (entities, nextContinuationToken);
    }

    public async Task<List<DataTable>> ExecuteCustom(string storedProc, params SqlParameter[] parameters)
    {
        var results = new List<DataTable>();
        using var conn = new SqlConnection(DbConfig.ConnectionString);
        using var cmd = new SqlCommand(storedProc, conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        if (parameters != null)
            cmd.Parameters.AddRange(parameters);

        await conn.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();


        // DataTable.Load moves the reader to the next result set and closes it after the last, so
        // the loop reads every set; the do-while adds at least one table even when the procedure
        // returns none.
        do
        {
            var dt = new DataTable();
            dt.Load(reader);
            results.Add(dt);
        } while (!reader.IsClosed);

        return results;
    }

    private static List<T> ReadRows(DataTable dataTable)
    {
        var results = new List<T>();
        foreach (DataRow row in dataTable.Rows)
        {
            // T needs a public parameterless constructor for Activator.CreateInstance; an empty
            // table gives an empty list.
            var item = (T)Activator.CreateInstance(typeof(T));
            item.MapFromDataRow(row);
            results.Add(item);
        }
        return results;
    }

    private static T? ReturnSingleRow(DataTable dt) => dt.Rows.Count == 0 ? null : ReadRow(dt.Rows[0]);

    private static T ReadRow(DataRow row)
    {
        var item = (T)Activator.CreateInstance(typeof(T));
        item.MapFromDataRow(row);
        return item;
    }

    private async Task<DataTable> ExecuteAsync(string storedProc, T entity, string userId)
    {
        var dt = new DataTable();

        using var conn = new SqlConnection(DbConfig.ConnectionString);
        using var cmd = new SqlCommand(storedProc, conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        cmd.Parameters.Add(new SqlParameter("@UserID", userId));
        // The flag passed to MapToSqlParams is true only when the procedure name contains
        // "Update", which lets one helper serve both insert and update.
        cmd.Parameters.AddRange(entity.MapToSqlParams(storedProc.Contains("Update")).ToArray());

        await conn.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();
        dt.Load(reader);

        return dt;
    }

    private async Task<DataTable> ExecuteQueryAsync(string storedProc, string userId, params SqlParameter[] sqlParams)
    {
        var dt = new DataTable();

        using var conn = new SqlConnection(DbConfig.ConnectionString);
        using var cmd = new SqlCommand(storedProc, conn)
        {
            CommandType = CommandType.StoredProcedure
        };

        foreach (var p in sqlParams)
            cmd.Parameters.Add(p);

        cmd.Parameters.Add(new SqlParameter("@UserID", userId));

        await conn.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();
        dt.Load(reader);

        return dt;
    }

    public async Task<List<T>> UpdateRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters)
    {
        // Only the last-updated audit fields are stamped here, leaving the created values as the
        // caller supplied them.
        entities.ForEach(entity =>
        {
            entity.LastUpdatedBy = userId;
            entity.LastUpdated = DateTime.UtcNow;
        });
        var dataTable = entities.ToDataTable();
        using var conn = new SqlConnection(DbConfig.ConnectionString);
        using var cmd = new SqlCommand($"dbo.usp_{_entityName}_UpdateRange", conn)
        {
            CommandType = CommandType.StoredProcedure
        };
        cmd.Parameters.Add(new SqlParameter($"@{tvpName}", SqlDbType.Structured)
        {
            TypeName = tvpName,
            Value = dataTable
        });

        if (parameters != null)
        {
            foreach (var p in parameters)
                cmd.Parameters.Add(p);
        }

        cmd.Parameters.Add(new SqlParameter("@UserID", userId));

        await conn.OpenAsync();
        using var reader = await cmd.ExecuteReaderAsync();
        var updatedRecordTable = new DataTable();
        updatedRecordTable.Load(reader);
        return ReadRows(updatedRecordTable);
    }
}

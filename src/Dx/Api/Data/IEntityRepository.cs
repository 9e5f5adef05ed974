/*
 * Contract for one entity type's data access over stored procedures: single-row writes, range
 * writes sent as a table-valued parameter named by type, filtered reads, keyset paging and raw
 * calls returning every result set. Every method but ExecuteCustom takes userId.
 */
using Dx.Api.Domain;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Dx.Api.Data;

public interface IEntityRepository<T> where T : Entity
{
    Task<T> Insert(T entity, string userId);
    Task<List<T>> InsertRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters);
    Task<T> Update(T entity, string userId);
    Task<bool> Delete(int id, string userId);
    Task<List<T>> Get(string userId);
    Task<T?> GetById(int id, string userId);
    Task<List<T>> Get(string userId, params SqlParameter[] parameters);
    /// <summary>
    /// A null token asks for the first page; a null next token means no more pages.
    /// </summary>
    Task<(List<T> Entities, string NextContinuationToken)> Get(string userId, int pageSize, string continuationToken = null, params SqlParameter[] parameters);
    Task<List<DataTable>> ExecuteCustom(string storedProc, params SqlParameter[] parameters);
    Task<List<T>> UpdateRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters);
}

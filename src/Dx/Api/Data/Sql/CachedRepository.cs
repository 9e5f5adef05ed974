/*
 * Wraps another entity repository and keeps its read results in an in-memory cache, while every
 * write goes straight to the wrapped repository and then invalidates. Read keys are built from the
 * entity type's full name, the current tenant, a per-tenant generation GUID and the user id, so
 * replacing the generation makes all earlier keys unreachable without removing them. Reads and
 * writes must run with TenantContext set to the same tenant, or a write invalidates a different
 * tenant's generation.
 */
using Dx.Api.Domain;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using System.Data;

namespace Dx.Api.Data.Sql;

public class CachedRepository<T> : IEntityRepository<T> where T : Entity
{
	private readonly IEntityRepository<T> _innerRepository;
	private readonly IMemoryCache _cache;
	/// <summary>
	/// Type-level prefix for every key; the full name keeps same-named types in different
	/// namespaces apart, falling back to the short name when FullName is null.
	/// </summary>
	private readonly string _cacheKey;
	private readonly TimeSpan _ttl;

	public CachedRepository(
		IEntityRepository<T> innerRepository,
		IMemoryCache cache,
		TimeSpan? ttl = null)
	{
		_innerRepository = innerRepository;
		_cache = cache;
		// Without an explicit ttl, every cached result expires 30 minutes after it was set.
		_ttl = ttl ?? TimeSpan.FromMinutes(30);
		_cacheKey = typeof(T).FullName ?? typeof(T).Name;
	}

	public async Task<List<T>> Get(string userId)
	{
		var cacheKey = ScopedKey(userId);
		// A cached list is handed out as the same instance to every caller, so changes one caller
		// makes to it show up in later hits until it expires.
		if (!_cache.TryGetValue(cacheKey, out List<T> entities))
		{
			entities = await _innerRepository.Get(userId);
			_cache.Set(cacheKey, entities, _ttl);
		}

		return entities;
	}

	public async Task<T> GetById(int id, string userId)
	{
		var key = $"{ScopedKey(userId)}:{id}";
		if (!_cache.TryGetValue(key, out T entity))
		{
			entity = await _innerRepository.GetById(id, userId);
			// Missing records are not cached, so each lookup of an absent id goes back to the
			// wrapped repository.
			if (entity != null)
			{
				_cache.Set(key, entity, _ttl);
			}
		}

		return entity;
	}

	public async Task<T> Insert(T entity, string userId)
	{
		var result = await _innerRepository.Insert(entity, userId);
		// Starts a new generation for the tenant, so every user's list, by-id, parameterised and
		// paged entries are dropped; custom entries stay until their TTL ends.
		InvalidateCache();
		return result;
	}

	public async Task<List<T>> InsertRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters)
	{
		var insertedEntities = await _innerRepository.InsertRange(entities, userId, tvpName, parameters);
		InvalidateCache();
		return insertedEntities;
	}

	public async Task<T> Update(T entity, string userId)
	{
		var result = await _innerRepository.Update(entity, userId);
		InvalidateCache();
		return result;
	}

	public async Task<bool> Delete(int id, string userId)
	{
		var result = await _innerRepository.Delete(id, userId);
		// A delete that reports nothing removed leaves the cache as it is.
		if (result)
		{
			InvalidateCache();
		}
		return result;
	}

	public async Task<List<T>> Get(string userId, params SqlParameter[] parameters)
	{
		var cacheKey = ScopedKey(userId) + "_get_" + CreateParamKey(parameters);
		if (!_cache.TryGetValue(cacheKey, out List<T> entities))
		{
			entities = await _innerRepository.Get(userId, parameters);
			_cache.Set(cacheKey, entities, _ttl);
		}

		return entities;
	}

	public async Task<(List<T> Entities, string NextContinuationToken)> Get(string userId, int pageSize, string continuationToken = null, params SqlParameter[] parameters)
	{
		// Example: user u1, page size 20, no token and no parameters end in
		// "u1_paged_20_start_noparams"; each token gets its own entry.
		var pageKey = $"{ScopedKey(userId)}_paged_{pageSize}_{continuationToken ?? "start"}_{CreateParamKey(parameters)}";
		if (!_cache.TryGetValue(pageKey, out (List<T>, string) result))
		{
			result = await _innerRepository.Get(userId, pageSize, continuationToken, parameters);
			_cache.Set(pageKey, result, _ttl);
		}

		return result;
	}

	public async Task<List<DataTable>> ExecuteCustom(string storedProc, params SqlParameter[] parameters)
	{
		var cacheKey = $"{_cacheKey}:{TenantContext.CurrentTenant}_custom_{storedProc}_{CreateParamKey(parameters)}";
		if (!_cache.TryGetValue(cacheKey, out List<DataTable> dt))
		{
			dt = await _innerRepository.ExecuteCustom(storedProc, parameters);
			_cache.Set(cacheKey, dt, _ttl);
		}

		return dt;
	}

	public async Task<List<T>> UpdateRange(List<T> entities, string userId, string tvpName, params SqlParameter[] parameters)
	{
		var updatedEntities = await _innerRepository.UpdateRange(entities, userId, tvpName, parameters);
		InvalidateCache();
		return updatedEntities;
	}

	/// <summary>
	/// The generation GUID is set without a TTL, so it lasts until the cache evicts it; if it is
	/// evicted, ScopedKey creates a fresh one, which has the same effect as an invalidation.
	/// </summary>
	private void InvalidateCache() => _cache.Set(GenerationKey, Guid.NewGuid());

	private string GenerationKey => $"{_cacheKey}:{TenantContext.CurrentTenant}_generation";

	/// <summary>
	/// Example: "Dx.Api.Domain.Patient:acme:{generation}:u1" for tenant acme and user u1.
	/// </summary>
	private string ScopedKey(string userId) => $"{_cacheKey}:{TenantContext.CurrentTenant}:{_cache.GetOrCreate(GenerationKey, _ => Guid.NewGuid())}:{userId}";

	private static string CreateParamKey(SqlParameter[] parameters)
	{
		if (parameters == null || parameters.Length == 0)
			return "noparams";

		var paramPairs = parameters
			.Select(p => $"{p.ParameterName}:{p.Value ?? "null"}");

		if (!paramPairs.Any())
			return "noparams";

		return string.Join("_", paramPairs);
	}
}

/*
 * Serves IOptions<T> per tenant: each read of Value looks up the tenant held in TenantContext and
 * returns the TenantConfiguration property whose type is exactly T, taking the first if several
 * match.
 */
using Dx.Api.Domain.Configuration.AppSetting;
using Microsoft.Extensions.Options;
using System.Reflection;

namespace Dx.Api.Data;

public class TenantOptions<T> : IOptions<T> where T : class, new()
{
    private readonly IDictionary<string, TenantConfiguration> _allTenants;

    public TenantOptions(IDictionary<string, TenantConfiguration> allTenants)
    {
        _allTenants = allTenants;
    }

    public T Value
    {
        get
        {
            var currentTenant = TenantContext.CurrentTenant;
            // An unknown tenant throws at once rather than falling back to defaults.
            if (!_allTenants.TryGetValue(currentTenant, out var tenant))
            {
                throw new Exception($"Tenant '{currentTenant}' not found");
            }

            // Find the property of type T
            var propertyWithT = typeof(TenantConfiguration).GetProperties().FirstOrDefault(p => p.PropertyType == typeof(T));
            return (T)propertyWithT.GetValue(tenant);
        }
    }
}

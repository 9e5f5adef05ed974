/*
 * Stores the current tenant name in an AsyncLocal, so each async flow sees its own value.
 */
namespace Dx.Api.Data;

public static class TenantContext
{
    private static readonly AsyncLocal<string> _current = new();
    public static string CurrentTenant
    {
        get => _current.Value;
        set => _current.Value = value;
    }
}

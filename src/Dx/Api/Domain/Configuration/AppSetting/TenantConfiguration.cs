namespace Dx.Api.Domain.Configuration.AppSetting;

/// <summary>
/// One tenant's settings; TenantOptions&lt;T&gt; picks a section by its type.
/// </summary>
public class TenantConfiguration
{
    public DatabaseConfiguration Database { get; set; }
}

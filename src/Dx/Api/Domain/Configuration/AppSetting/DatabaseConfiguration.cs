/*
 * One tenant's database settings: the connection string its repository connects with.
 */
namespace Dx.Api.Domain.Configuration.AppSetting;

public class DatabaseConfiguration
{
    public string ConnectionString { get; set; }
}

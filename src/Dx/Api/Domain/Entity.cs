using Microsoft.Data.SqlClient;
using System.Data;

namespace Dx.Api.Domain;

/// <summary>
/// Base of every entity; its public properties map by name to the columns and parameters of the
/// entity's stored procedures.
/// </summary>
public abstract class Entity
{
    public int Id { get; set; }
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }
    public string LastUpdatedBy { get; set; }
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// A column the row lacks, or DBNull, leaves the property as it is.
    /// </summary>
    public void MapFromDataRow(DataRow row)
    {
        foreach (var property in GetType().GetProperties())
        {
            if (!row.Table.Columns.Contains(property.Name) || row[property.Name] is DBNull)
                continue;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(this, Convert.ChangeType(row[property.Name], type));
        }
    }

    /// <summary>
    /// On insert the database assigns Id; an update leaves CreatedBy and CreatedDate as they are.
    /// </summary>
    public List<SqlParameter> MapToSqlParams(bool isUpdate)
    {
        var skipped = isUpdate ? new[] { nameof(CreatedBy), nameof(CreatedDate) } : new[] { nameof(Id) };
        return GetType().GetProperties()
            .Where(p => !skipped.Contains(p.Name))
            .Select(p => new SqlParameter($"@{p.Name}", p.GetValue(this) ?? DBNull.Value))
            .ToList();
    }
}

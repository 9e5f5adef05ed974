using System.Data;

namespace Dx.Api.Domain.Extensions;

public static class ListExtensions
{
    /// <summary>
    /// One column per public property of T, in reflection order, a Nullable&lt;X&gt; property as an X
    /// column; a table-valued parameter carries columns by position, not by name.
    /// </summary>
    public static DataTable ToDataTable<T>(this List<T> items)
    {
        var properties = typeof(T).GetProperties();
        var table = new DataTable(typeof(T).Name);
        foreach (var property in properties)
            table.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
        foreach (var item in items)
            table.Rows.Add(properties.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
        return table;
    }
}

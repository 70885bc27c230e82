using System.Data;
using System.Reflection;

namespace AlteRel;

public static class DataRowExtensions
{
    /// <summary>
    /// Converts any model object into a DataRow for bulk insert
    /// </summary>
    public static DataRow ToDataRow<T>(this T model)
    {
        // Each call builds a new single-use table, so the row's columns match the properties of T.
        var dt = new DataTable();
        var row = dt.NewRow();

        foreach (var prop in typeof(T).GetProperties()) {
            object? value = prop.GetValue(model);
            string name = prop.Name;
            // Nullable types map to their underlying type, so an int? property becomes an int
            // column and null is stored as DBNull.
            Type? type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            // Add a column for each property
            dt.Columns.Add(name, type);

            row[name] = value ?? DBNull.Value;
        }

        return row;
    }

    /// <summary>
    /// Converts a DataRow into a model T
    /// </summary>
    public static T ToModel<T>(this DataRow row) where T : new()
    {
        // Properties with no matching column or a DBNull value keep whatever value the constructor
        // of T gave them.
        var model = new T();

        foreach (var prop in typeof(T).GetProperties()) {
            if (row.Table.Columns.Contains(prop.Name) && row[prop.Name] != DBNull.Value) {
                Type targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                // Convert.ChangeType throws when the stored value cannot convert to the target
                // type, for example "abc" to int.
                prop.SetValue(model, Convert.ChangeType(row[prop.Name], targetType));
            }
        }

        return model;
    }
}

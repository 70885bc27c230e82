/*
 * Runs a SQL query against MySQL and loads all of its rows into a DataTable. Any other database
 * type throws NotSupportedException before a connection is opened.
 */
using System.Data;
using MySqlConnector;

namespace AlteRel
{
    public static class DataAccess
    {
        /// <summary>Runs a query and returns its rows.</summary>
        public static async Task<DataTable> FillDataTable(string sql, string connectionString, DBTypes dbType)
        {
            if (dbType != DBTypes.MySQL) { throw new NotSupportedException(dbType.ToString()); }
            var table = new DataTable();
            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();
            await using var command = new MySqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync();
            // Load reads the reader to its end. The await using declarations then dispose the
            // reader, command and connection in reverse order when the method returns.
            table.Load(reader);
            return table;
        }
    }
}

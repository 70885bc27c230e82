/*
 * Turns ADO.NET DataRow values into MySQL statement text and formats dates and times as MySQL
 * literals. BuildInsertQuery and BuildUpdateQuery walk a row's columns and read each cell's
 * runtime type to build an assignment list. Strings are quoted, DBNull becomes null, DateTime goes
 * through FMySQLDateTime, and password columns are replaced by a PasswordHasher hash. The insert
 * text uses MySQL's INSERT ... SET form, which AddOnDuplicateKey extends into an upsert and
 * ConvertInsertSetToValues rewrites into column and VALUES lists. Most helpers catch exceptions
 * and return an empty string instead (GetDataTableDifferences returns null), so callers must check
 * the result rather than catch.
 */
using System.Data;
using System.Globalization;
using MySqlConnector;
using static AlteRel.PasswordHasher;
using static AlteRel.Utils;

namespace AlteRel
{
    public static class DataUtils
    {
        /// <summary>
        /// Writes only the date portion as year-month-day with invariant digits, dropping the time.
        /// string.Format renders a null argument as empty text, so a null date yields an empty
        /// string rather than an exception.
        /// </summary>
        public static string FMySQLDate(DateTime? dt)
        {
            try
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", dt);
            }
            catch
            {
                return string.Empty;
            }
        }


        /// <summary>
        /// Null becomes an empty string. Any other input is passed to MySqlConnector's escaper so
        /// it can sit inside a quoted MySQL string literal.
        /// </summary>
        public static string EscapeString(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            return MySqlHelper.EscapeString(input);
        }

        

        /// <summary>
        /// Works like EscapeString but trims surrounding whitespace first. A null text throws on
        /// Trim inside the try, so it also ends as an empty string.
        /// </summary>
        public static string escapeText(string text)
        {
            try
            {
                return MySqlHelper.EscapeString(text.Trim());
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Replaces every cell whose runtime type is string with its escaped text, writing back
        /// into the same row, and returns that row; DBNull and other cells are left as they are.
        /// Because the row is changed in place, a second call escapes the already escaped text
        /// again.
        /// </summary>
        public static DataRow EscapeDataRow(DataRow input)
        {
            for (int f = 0; f < input.ItemArray.Length; f++)
            {
                if (input[f].GetType() == typeof(string))
                {
                    input[f] = EscapeString(input[f].ToString());
                }
            }
            return input;
        }


        /// <summary>
        /// Builds "update `table` set col=value,..." and, when whereclause is given, appends "
        /// where " plus that text as is. Column names are matched against ignoredcolumns and
        /// passwordcolumns case-sensitively. Example: Id=7 (int), Name="Ann", Note=DBNull, with Id
        /// ignored and whereclause "Id=7", gives: update `t` set Name='Ann',Note=null where Id=7.
        /// </summary>
        public static string BuildUpdateQuery(DataRow input, string tablename, List<string> ignoredcolumns = null, string whereclause = null, List<string> passwordcolumns = null)
        {
            try {
                // A table without columns has nothing to assign, so no statement is produced.
                if (input.Table.Columns.Count == 0)
                {
                    return string.Empty;
                }
                // Records each cell's runtime type name by position, such as System.String,
                // System.DBNull or System.DateTime. The loop below picks the literal form from
                // these names, not from the column's declared DataType.
                List<string> columnTypes = new List<string>();
                string output = "update `" + tablename + "` set ";
                for (int f = 0; f < input.ItemArray.Length; f++)
                {
                    columnTypes.Add(input[f].GetType().ToString());
                }
                // columnIndex follows the column enumeration so that it matches both columnTypes
                // and the cell index. It advances for ignored columns too.
                var columnIndex = 0;
                foreach (DataColumn dc in input.Table.Columns)
                {
                    List<string> ignoreit=new List<string>();
                    if(ignoredcolumns!=null)
                    {
                        ignoreit = ignoredcolumns.Where(stringToCheck => stringToCheck.Equals(dc.ColumnName)).ToList();
                    }
                    if (ignoreit.Count == 0)
                    {
                        if (columnTypes[columnIndex].Contains("String"))
                        {
                            if (passwordcolumns!=null && passwordcolumns.Contains(dc.ColumnName))
                            {
                                // A password column stores a salted hash of the cell text instead
                                // of the text. Each call draws a new random salt, so the same
                                // password produces different text every time.
                                output += $"{dc.ColumnName}='{PasswordHasher.HashPassword(input[columnIndex].ToString() ?? string.Empty)}',";
                            }
                            else
                            {
                                output += $"{dc.ColumnName}='{input[columnIndex]}',";
                            }
                        }
                        else if (columnTypes[columnIndex].Contains("DBNull"))
                        {
                            output += $"{dc.ColumnName}=null,";
                        }
                        else if (columnTypes[columnIndex].Contains("DateTime"))
                        {
                            // DateTime cells are written as a quoted 'yyyy-MM-dd HH:mm:ss'
                            // literal, after passing through Utils.ParseDateTime and then
                            // FMySQLDateTime.
                            output += $"{dc.ColumnName}='{DataUtils.FMySQLDateTime(Utils.ParseDateTime(input[columnIndex]))}',";
                        }
                        else if (columnTypes[columnIndex].Contains("Byte[]"))
                        {
                            if (input[columnIndex] is byte[] someBytes)
                            {
                                
                            }
                        }
                        else
                        {
                            // Other types, such as numbers, go in unquoted and formatted with the
                            // invariant culture. So 3.5 is written as 3.5 whatever decimal
                            // separator the current culture uses.
                            output += FormattableString.Invariant($"{dc.ColumnName}={input[columnIndex]},");
                        }
                    }

                    columnIndex++;
                }
                // Drops the last character, which is the comma after the final assignment.
                output = output.Substring(0, output.Length - 1);
                if (whereclause != null)
                {
                    output += " where " + whereclause;
                }
                return output;
            }
            catch
            {
                // Any exception, for example a null row, ends in an empty string.
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds MySQL's "insert into `table` set `col`=value,..." form with backtick-quoted
        /// column names and the same value rules as BuildUpdateQuery. When specificcolumns is
        /// given, only the columns it names are included, compared case-insensitively.
        /// ignoredcolumns and passwordcolumns are compared case-sensitively, and a column in
        /// ignoredcolumns is skipped even if specificcolumns names it.
        /// </summary>
        public static string BuildInsertQuery(DataRow input, string tablename, List<string> ignoredcolumns = null, List<string> passwordcolumns = null, List<string> specificcolumns = null)
        {
            try
            {
                if (input.Table.Columns.Count == 0)
                {
                    return string.Empty;
                }
                List<string> columnTypes = new List<string>();
                string output = "insert into `" + tablename + "` set ";
                for (int f = 0; f < input.ItemArray.Length; f++)
                {
                    columnTypes.Add(input[f].GetType().ToString());
                }
                var columnIndex = 0;
                foreach (DataColumn dc in input.Table.Columns)
                {
                    List<string> ignoreit=new List<string>();
                    if(ignoredcolumns!=null)
                    {
                        ignoreit = ignoredcolumns.Where(stringToCheck => stringToCheck.Equals(dc.ColumnName)).ToList();
                    }
                    if (ignoreit.Count == 0)
                    {
                        if(specificcolumns!=null && !specificcolumns.Contains(dc.ColumnName, StringComparer.OrdinalIgnoreCase))
                        {
                            // The index must advance before continue so it stays aligned with
                            // columnTypes and the row's cells.
                            columnIndex++;
                            continue; // if specifics are in there and itm isn't present, just skip it
                        }
                        if (columnTypes[columnIndex].Contains("String"))
                        {
                            if (passwordcolumns != null && passwordcolumns.Contains(dc.ColumnName))
                            {
                                output += $"`{dc.ColumnName}`='{PasswordHasher.HashPassword(input[columnIndex].ToString() ?? string.Empty)}',";
                            }
                            else
                            {
                                output += $"`{dc.ColumnName}`='{input[columnIndex]}',";
                            }
                        }
                        else if (columnTypes[columnIndex].Contains("DBNull"))
                        {
                            output += $"`{dc.ColumnName}`=null,";
                        }
                        else if (columnTypes[columnIndex].Contains("DateTime"))
                        {
                            output += $"`{dc.ColumnName}`='{DataUtils.FMySQLDateTime(Utils.ParseDateTime(input[columnIndex]))}',";
                        }
                        else if (columnTypes[columnIndex].Contains("Byte[]"))
                        {
                            if (input[columnIndex] is byte[] someBytes)
                            {
                                
                            }
                        }
                        else
                        {
                            output += FormattableString.Invariant($"`{dc.ColumnName}`={input[columnIndex]},");
                        }
                    }
                    columnIndex++;
                }
                // Removes the comma after the last assignment.
                output = output.Substring(0, output.Length - 1);
                return output;
            }
            catch
            {
                return string.Empty;
            }
        }




        /// <summary>
        /// Rewrites an INSERT ... SET statement into column and VALUES lists. Example: insert into
        /// `t` set `a`='x',`b`=null becomes INSERT INTO `t` (`a`, `b`) VALUES ('x', null);.
        /// </summary>
        public static string ConvertInsertSetToValues(string insertQuery)
        {
            // After trimming, the input must start with INSERT INTO and must contain SET
            // somewhere, in any letter case.
            if (!insertQuery.Trim().StartsWith("INSERT INTO", StringComparison.OrdinalIgnoreCase) ||
                !insertQuery.Contains("SET", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Splits on the two keywords as whole words, ignoring case, and drops blank pieces.
            // That leaves the table name first and the assignment list second.
            string[] parts = System.Text.RegularExpressions.Regex.Split(insertQuery, @"\bINSERT INTO\b|\bSET\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Where(p => p.Trim().Length > 0).ToArray();
            if (parts.Length < 2)
            {
                return string.Empty;
            }

            string tableName = parts[0].Trim();
            // Pairs are split on every comma, and each pair must then split on '=' into exactly
            // two pieces. Otherwise the whole conversion returns an empty string, so a value
            // containing a comma or an equals sign is rejected.
            string[] keyValuePairs = parts[1].Trim().Split(',');

            List<string> columns = new List<string>();
            List<string> values = new List<string>();

            foreach (var pair in keyValuePairs)
            {
                var split = pair.Split('=');
                if (split.Length != 2)
                {
                    return string.Empty;
                }

                columns.Add(split[0].Trim());
                values.Add(split[1].Trim());
            }

            string columnList = string.Join(", ", columns);
            string valueList = string.Join(", ", values);

            return $"INSERT INTO {tableName} ({columnList}) VALUES ({valueList});";
        }




        /// <summary>
        /// Writes hours and minutes only, in 24-hour form, so 14:05:09 gives 14:05. Null gives an
        /// empty string, as in FMySQLDate.
        /// </summary>
        public static string FMySQLTime(DateTime? dt)
        {
            try
            {
                return string.Format(CultureInfo.InvariantCulture, "{0:HH:mm}", dt);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns an empty string for null. Otherwise it returns an unquoted 'yyyy-MM-dd HH:mm:ss'
        /// DATETIME text, and the query builders add the quotes.
        /// </summary>
        public static string FMySQLDateTime(DateTime? dt)
        {
            try
            {
                if(null==dt)
                {
                    return string.Empty;
                }
                return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss}", dt);
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// hh is the span's hour component, so whole days are not shown: 1 day 2 h 3 min 4 s
        /// becomes 02:03:04.
        /// </summary>
        public static string FMySQLTimeFromTimeSpan(TimeSpan dt)
        {
            try
            {
                return dt.ToString(@"hh\:mm\:ss");
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Appends ON DUPLICATE KEY UPDATE followed by the statement's own assignment list, turning
        /// a BuildInsertQuery result into an upsert. It locates the first lowercase " set " with an
        /// ordinal search and skips its five characters. For example, insert into `t` set `a`=1
        /// becomes insert into `t` set `a`=1 ON DUPLICATE KEY UPDATE `a`=1. Empty input gives an
        /// empty string.
        /// </summary>
        public static string AddOnDuplicateKey(string sql)
        {
            try
            {
                if (sql.Length > 0)
                {
                    int index = sql.IndexOf(" set ", StringComparison.Ordinal);
                    return sql + " ON DUPLICATE KEY UPDATE " + sql.Substring(index+5).Trim();
                }
            }
            catch
            {
                return string.Empty;
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the rows of source whose primarykey value does not occur in target's primarykey
        /// column; the rows returned are source's own DataRow objects. Keys are compared by object
        /// equality on the boxed cell values, so both tables need the same key type. A missing
        /// column or any other failure returns null, not an empty list.
        /// </summary>
        public static List<DataRow> GetDataTableDifferences(DataTable source, DataTable target, string primarykey)
        {
            try
            {
                var onlyInSource = source.AsEnumerable()
                            .Where(r => !target.AsEnumerable().Select(x => x[primarykey]).ToList().Contains(r[primarykey]))
                            .ToList();
                return onlyInSource;
            }
            catch
            {
                return null;
            }
        }


    }
}

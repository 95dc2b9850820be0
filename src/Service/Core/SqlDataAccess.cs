/*
 * Wraps SQL Server access around one stored connection string. ExecuteQuery opens a new
 * SqlConnection for each call, runs the statement with any SqlParameter objects given, and adds
 * every row to a DataTable of object-typed columns before closing that connection. A second
 * connection, held in _con, is made lazily by CreateConnection and released by Dispose through
 * CloseConnection. GenerateParam and GenerateParameter build SQL text directly: GenerateParam
 * writes a Declare/set pair for one variable, and GenerateParameter writes a comma-joined list
 * with apostrophes doubled and non-numeric bare values quoted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Service.Core
{
    public class SqlDataAccess : IDisposable
    {
        #region >>>  Declaration  <<<
        /// <summary>
        /// Created lazily by CreateConnection and disposed by CloseConnection. ExecuteQuery never
        /// touches it, so it stays null unless CreateConnection runs.
        /// </summary>
        private SqlConnection _con;
        /// <summary>
        /// Set once by the constructor and used unchanged for every connection. The empty initial
        /// value is always overwritten, even by a null argument.
        /// </summary>
        private string _connectionString = "";

        #region >> Constructor  <<
        /// <summary>
        /// Constructors of the SqlDataAccess class.
        /// </summary>
        /// <param name="ConnectionString">ConnectionString as a string value.</param>
        public SqlDataAccess(string ConnectionString)
        {
            _connectionString = ConnectionString;
        }
        #endregion
        #endregion

        public string GenerateParam<T>(string name, string typeName, T value)
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("Declare @" + name + " as " + typeName);
            // A null string fails this is-test and falls through to the null branch, so it gives
            // null rather than '%%'.
            if (value is string)
            {
                s.AppendLine("set @" + name + " = '%" + value.ToString().Replace("'", "''") + "%' ");
                return s.ToString();
            }
            else
            {
                s.AppendLine("set @" + name + " = ");
                if (value == null)
                {
                    s.Append(" null ");
                    return s.ToString();
                }
                // An int is written as its number. Bool is written as 1 or 0 to suit a SQL bit. Any
                // other value is a quoted literal in invariant form, a DateTime in ISO 8601.
                if (value is int)
                {
                    int v = Convert.ToInt32(value);
                    s.Append(v.ToString());
                }
                else if (value is bool)
                {
                    bool v = Convert.ToBoolean(value);
                    s.Append((v) ? "1" : "0");
                }
                else
                {
                    // Invariant culture keeps the decimal separator a dot, so 1.5m becomes '1.5'
                    // whatever the current culture is. Apostrophes are doubled as for strings.
                    string v = value is DateTime day ? day.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    s.Append("'" + v.Replace("'", "''") + "'");
                }

                return s.ToString();
            }


        }

        #region >>>  Method  <<<

        #region >> CreateConnection <<
        /// <summary>
        /// Create the SqlConnection if it does not exist yet, and open it when it is closed.
        /// </summary>
        private void CreateConnection()
        {
            if (_con == null)
            {
                _con = new SqlConnection(_connectionString);

            }
            // Only a Closed connection is opened. A connection in another state, such as Broken,
            // is left as it is.
            if (_con != null && _con.State == System.Data.ConnectionState.Closed)
            {
                _con.Open();
            }
        }
        #endregion


        #region >> ExecuteQuery <<

        /// <summary>
        /// Execute the SQL and return a DataTable
        /// </summary>
        /// <param name="sqlStatement">SQL statement</param>
        /// <param name="parameter">Parameter list</param>
        /// <returns>DataTable</returns>
        public DataTable ExecuteQuery(string sqlStatement, List<SqlParameter> parameter = null)
        {
            DataTable oDataTable = null;
            SqlConnection connection = null;
            SqlDataReader reader = null;
            try
            {
                // Each call gets its own connection, which is closed in finally, so calls share no
                // connection with _con or with each other.
                connection = new SqlConnection(_connectionString);
                if (!(connection.State == System.Data.ConnectionState.Open))
                {
                    connection.Open();
                }
                SqlCommand cmd = connection.CreateCommand();
                // CommandTimeout is in seconds, so the statement may run for up to two minutes
                // before the command fails.
                cmd.CommandTimeout = 120;
                cmd.CommandText = sqlStatement;
                if (parameter != null)
                {
                    foreach (var aparameter in parameter)
                    {
                        cmd.Parameters.Add(aparameter);
                    }
                }
                reader = cmd.ExecuteReader();
                // rowValues is reused for every row and is overwritten field by field before each
                // Rows.Add.
                object[] rowValues = new object[reader.FieldCount];
                oDataTable = new DataTable();
                int counter = 0;
                try
                {
                    while (reader.Read())
                    {
                        // Columns are built from the first row read. A result with no rows
                        // therefore yields a DataTable with no columns at all, not just no rows.
                        if (counter == 0)
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                // Check for duplicate columns and rename
                                if (!oDataTable.Columns.Contains(columnName))
                                {
                                    // Every column is typed object, so values keep the types the
                                    // reader returns, and database nulls stay DBNull.Value.
                                    oDataTable.Columns.Add(columnName, Type.GetType("System.Object"));
                                }
                                else
                                {
                                    // A repeated name gets a new GUID string appended. For
                                    // example, a second column called Id becomes Id followed by 36
                                    // more characters, a name callers cannot predict.
                                    oDataTable.Columns.Add(columnName + Guid.NewGuid().ToString(), Type.GetType("System.Object"));
                                }
                            }
                        }
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            rowValues[i] = reader[i];
                        }

                        counter++;
                        oDataTable.Rows.Add(rowValues);


                    }
                }
                catch (Exception ex)
                {

                    // Errors from the read loop are wrapped here and then again by the outer
                    // catch, so a read failure reaches the caller two InnerException levels deep.
                    throw new Exception(ex.Message, ex);
                }


            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
            finally
            {
                try
                {

                    if (reader != null)
                    {
                        try
                        {
                            // Errors from disposing the reader are swallowed so that the
                            // connection below is still closed.
                            reader.Dispose();

                        }
                        catch { }
                    }
                    if (connection != null && (connection.State == System.Data.ConnectionState.Open))
                    {
                        connection.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A failure while closing replaces any exception already in flight. The new
                    // exception keeps only the message and has no InnerException.
                    throw new Exception("Unhandled exception within finally: " + ex.Message);
                }
            }

            return oDataTable;
        }
        #endregion

        #region >> CloseConnection <<
        /// <summary>
        /// Close the SqlConnection, this method is actually invoked and executed in method of Dispose. 
        /// </summary>
        private void CloseConnection()
        {
            // Does nothing when _con was never created. A connection that is already closed is
            // disposed without a second Close.
            if (_con != null)
            {
                if (_con.State != System.Data.ConnectionState.Closed)
                {
                    _con.Close();
                }
                _con.Dispose();
            }
        }
        #endregion

        #region >> GenerateParameter <<
        /// <summary>
        /// Join the array of parameter strings, escaping and quoting their values.
        /// </summary>
        /// <param name="parameter">String list</param>
        /// <returns>String</returns>
        private string GenerateParameter(string[] parameter)
        {
            // Builds a comma-separated list from items that are either @name = value or a bare
            // value, and puts one space in front of the result. For example, ["@id = 5", "@city =
            // Paris"] gives " @id = 5,@city = 'Paris'". An empty array gives an empty string.
            StringBuilder sb = new StringBuilder();
            string returnValue = "";
            bool isTop = true;

            foreach (string param in parameter)
            {
                // The comma depends on whether sb already holds text, so leading items that come
                // out empty add no separator.
                if (sb.ToString().Length > 0)
                {
                    sb.Append(",");
                }


                string temp = param;
                // Leading items that contain a comma are appended untouched. isTop turns false at
                // the first item processed, and from then on every item is processed, with or
                // without commas.
                if (!(isTop && temp.Contains(",")))
                {
                    isTop = false;

                    // Cek Like any something or match["']
                    Match ma = Regex.Match(param, @"(?:^@\w[\w_\s]*=[\s]*(?:'(.*)'$|(.*)$)|^(?:'(.*)'$|(.*)$))");
                    // Group 1 is the quoted value in @name = '...', group 2 an unquoted value
                    // after @name =, group 3 a quoted bare value and group 4 any other bare text.
                    // If a line break comes before the end of the value, no branch matches and the
                    // item is appended as is.
                    if (ma.Groups[1].Success)
                    {
                        string v = ma.Groups[1].Value;

                        // transform ''something'' to 'something'
                        string newV = Regex.Replace(v, @"[']+", "'");
                        // transform 'something' to ''something''
                        newV = Regex.Replace(newV, @"[']+", "''");

                        // The two replacements first collapse each run of apostrophes to one, then
                        // double each, so O'Brien and O''Brien both become O''Brien. Thus @n =
                        // 'O'Brien' becomes @n = 'O''Brien', and an empty value leaves the item
                        // unchanged.
                        temp = !string.IsNullOrEmpty(newV) ? param.Replace(v, newV) : param;
                    }
                    else if (ma.Groups[2].Success)
                    {

                        string v = ma.Groups[2].Value;
                        // transform ''something'' to 'something'
                        string newV = Regex.Replace(v, @"[']+", "'");
                        // transform 'something' to ''something''
                        newV = Regex.Replace(newV, @"[']+", "''");

                        if (!string.IsNullOrEmpty(newV))
                        {
                            // Values that look numeric (an optional sign, then digits with one dot
                            // or comma) or read null in any letter case stay unquoted, so @id = 42
                            // and @x = NULL are kept. Anything else is quoted, so @city = Paris
                            // becomes @city = 'Paris'.
                            if (Regex.IsMatch(newV, @"^[+-]?(?:\d+\.?|,?\d*|\d*(\.?|,?)\d+)[\r\n]*$") || newV.ToLower() == "null")
                                temp = param;
                            else
                            {
                                temp = param.Replace(v, "'" + newV + "'");
                            }
                        }
                        else
                        {
                            temp = param;
                        }
                    }
                    else if (ma.Groups[3].Success)
                    {

                        string v = ma.Groups[3].Value;
                        // transform ''something'' to 'something'
                        string newV = Regex.Replace(v, @"[']+", "'");
                        // transform 'something' to ''something''
                        newV = Regex.Replace(newV, @"[']+", "''");

                        // Handled as in group 1, but for a bare quoted value: 'O'Brien' becomes
                        // 'O''Brien'.
                        temp = !string.IsNullOrEmpty(newV) ? param.Replace(v, newV) : param;

                    }
                    else if (ma.Groups[4].Success)
                    {
                        string v = ma.Groups[4].Value;
                        // transform ''something'' to 'something'
                        string newV = Regex.Replace(v, @"[']+", "'");
                        // transform 'something' to ''something''
                        newV = Regex.Replace(newV, @"[']+", "''");

                        if (!string.IsNullOrEmpty(newV))
                        {
                            // Same test as for group 2: a bare 5 or null stays as it is, while abc
                            // becomes 'abc'.
                            if (Regex.IsMatch(newV, @"^[+-]?(?:\d+\.?|,?\d*|\d*(\.?|,?)\d+)[\r\n]*$") || newV.ToLower() == "null")
                                temp = param;
                            else
                            {
                                temp = param.Replace(v, "'" + newV + "'");
                            }
                        }
                        else
                        {
                            temp = param;
                        }
                    }
                }
                sb.Append(temp);
            }


            if (sb.ToString().Length > 0)
            {
                returnValue = " " + sb;
            }

            return returnValue;
        }
        #endregion


        /// <summary>
        /// Returns the string given to the constructor, unchanged.
        /// </summary>
        public string GetConnectionString()
        {
            return _connectionString;
        }
        #region >> IDisposable Members <<
        /// <summary>
        /// Release memory that is used temporarily within current SqlDataAccess object.
        /// </summary>
        public void Dispose()
        {

            // Only _con is released here. Connections opened by ExecuteQuery are already closed
            // within each call.
            CloseConnection();
            // tell the Garbage Collector to not call Finalize() -- optimization
            GC.SuppressFinalize(this);
        }
        #endregion
    }
    #endregion
}

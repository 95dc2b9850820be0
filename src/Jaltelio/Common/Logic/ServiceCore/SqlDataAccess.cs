/*
 * Runs SQL text against SQL Server through ADO.NET and builds SQL fragments as strings.
 * ExecuteQuery opens a fresh connection from the stored connection string on each call, reads
 * every row into a DataTable of object-typed columns, and closes that connection before returning.
 * A separate, longer-lived connection in _con is created and opened lazily by CreateConnection,
 * then closed and disposed by Dispose through CloseConnection. GenerateParam and GenerateParameter
 * only produce text, quoting values by doubling single quotes, and execute nothing themselves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace Jaltelio.Common.Logic.ServiceCore
{
    public class SqlDataAccess : IDisposable
    {
        /// <summary>
        /// Set once by the constructor; both the per-call connections in ExecuteQuery and the
        /// lazily created _con are built from it, and GetConnectionString returns it unchanged.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Only CreateConnection assigns and opens this connection and only CloseConnection closes
        /// and disposes it; ExecuteQuery never uses it.
        /// </summary>
        private SqlConnection _con;

        public SqlDataAccess(string connectionString)
        {
            // The connection string is only stored here; nothing connects until ExecuteQuery or
            // CreateConnection runs.
            this._connectionString = connectionString;
        }

        /// <summary>
        /// Function To Generate Parameter To Be Added To Sql Statement
        /// </summary>
        /// <typeparam name="T">The Type Of Parameter Value</typeparam>
        /// <param name="name">Name Of Parameter As Declared In Sql Command Statement</param>
        /// <param name="typeName">The type of param</param>
        /// <param name="value">Value Of Parameter</param>
        /// <returns>String Declaration of the parameter</returns>
        public string GenerateParam<T>(string name, string typeName, T value)
        {
            StringBuilder sb = new StringBuilder();
            // typeName is inserted verbatim, and the branches below decide what follows the set
            // line; for example, GenerateParam("id", "int", 5) yields the Declare line, then "set
            // @id = ", then 5 on the next line.
            sb.AppendLine("Declare @" + name + " as " + typeName);
            // Strings are tested first and wrapped in percent signs with embedded quotes doubled,
            // so O'Brien becomes '%O''Brien%'; a null string fails the is test and falls through
            // to the null branch instead.
            if (value is string)
            {
                sb.AppendLine("set @" + name + " = '%" + value.ToString().Replace("'", "''") + "%' ");
                return sb.ToString();
            }
            sb.AppendLine("set @" + name + " = ");
            if (value == null)
            {
                // A null value writes the literal null after the set line, whatever T is.
                sb.Append(" null ");
                return sb.ToString();
            }

            if (value is int)
            {
                int v = Convert.ToInt32(value);
                sb.Append(v.ToString());
            }
            else if (value is bool)
            {
                bool v = Convert.ToBoolean(value);
                sb.Append(v ? "1" : "0");
            }
            else
            {
                // DateTime is written in an invariant year-month-day form with a T separator and
                // milliseconds; any other type goes through invariant Convert.ToString, so a
                // decimal 1.5 becomes '1.5' and never '1,5'. Both are quoted, with single quotes
                // doubled.
                string v = value is DateTime day ? day.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                sb.Append("'" + v.Replace("'", "''") + "'");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Function To Create Instance Of Sql Connection If It's Null. Then,Check If It's State Is Closed, If True Then Open It For Running The Command.
        /// </summary>
        private void CreateConnection()
        {
           
            // The shared connection is created once, and later calls reuse the same instance.
            if (_con == null)
            {
                _con = new SqlConnection(_connectionString);
            }

            // Only a Closed state triggers Open, so a connection in any other state is left as it
            // is.
            if (_con != null && _con.State == ConnectionState.Closed)
            {
                _con.Open();
            }
        }

        /// <summary>
        /// Function To Execute Query And Return The Result As Data Table.
        /// </summary>
        public DataTable ExecuteQuery(string sqlStatement, List<SqlParameter> parameter = null)
        {
            DataTable dt;
            SqlConnection con = null;
            SqlDataReader reader = null;
            try
            {

                // Each call opens its own connection rather than _con, so queries share no
                // connection state with CreateConnection.
                con = new SqlConnection(_connectionString);
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }

                SqlCommand cmd = con.CreateCommand();
                // The timeout is in seconds, so a statement may run for up to two minutes.
                cmd.CommandTimeout = 120;
                cmd.CommandText = sqlStatement;
             
                if (parameter != null)
                {
                    foreach (SqlParameter p in parameter)
                    {
                        cmd.Parameters.Add(p);
                    }
                }
                reader = cmd.ExecuteReader();
                // A single buffer sized to the column count is refilled for every row before that
                // row is added.
                object[] values = new object[reader.FieldCount];
                dt = new DataTable();
                // num counts the rows read, and columns are only created while reading the first
                // row, so an empty result returns a DataTable with no columns.
                int num = 0;

                try
                {
                    while (reader.Read())
                    {
                        if (num == 0)
                        {
                            for (int i = 0; i <= reader.FieldCount - 1; i++)
                            {
                                string colname = reader.GetName(i);
                                // Every column is typed as object so any SQL type fits; a repeated
                                // name, such as two Id columns from a join, gets a new GUID
                                // appended so the second column can still be added.
                                if (!dt.Columns.Contains(colname))
                                {
                                    dt.Columns.Add(colname, Type.GetType("System.Object"));
                                }
                                else
                                {
                                    dt.Columns.Add(colname + Guid.NewGuid().ToString(), Type.GetType("System.Object"));
                                }

                            }
                        }

                        for (int i = 0; i <= reader.FieldCount - 1; i++)
                        {
                            values[i] = reader[i];
                        }
                        num += 1;
                        dt.Rows.Add(values);
                    }
                }
                catch (Exception ex)
                {
                    // Read errors are rethrown as a plain Exception with the same message and the
                    // original as its inner exception; the outer catch wraps this once more, so
                    // callers see two layers.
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
                    // Errors from disposing the reader are swallowed so that the connection is
                    // still closed.
                    if (reader != null)
                    {
                        try
                        {
                            reader.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    if (con != null && con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
                catch (Exception ex)
                {
                    // An exception thrown here replaces any exception already in flight and
                    // carries only the message, with no inner exception.
                    throw new Exception("Unhandled exception within finally: " + ex.Message);
                }
            }
            return dt;
        }

        private void CloseConnection()
        {
            // Does nothing when CreateConnection never ran; otherwise an open connection is closed
            // and then disposed.
            if (_con != null)
            {
                if (_con.State != ConnectionState.Closed)
                {
                    _con.Close();
                }

                _con.Dispose();
            }
        }
      
        private string GenerateParameter(string[] parameter)
        {
            StringBuilder sb = new StringBuilder();
            string retVal = "";
            bool isFirst = true;
            // generate parameter based on the passed parameter
            foreach (string s in parameter)
            {
                // The comma depends on the builder already holding text, so an empty first entry
                // adds no leading comma.
                if (sb.ToString().Length > 0)
                {
                    sb.Append(",");
                }
                string fixedString = s;
                // Until an entry without a comma is seen, entries containing commas are appended
                // untouched and isFirst stays true, so several such leading entries all pass
                // through as they are.
                if (isFirst && s.Contains(","))
                {
                    sb.Append(fixedString);
                    continue;
                }
                isFirst = false;
                // check if the parameter is a string and matches a single quote pair - pick it up
                System.Text.RegularExpressions.Match mtc = System.Text.RegularExpressions.Regex.Match(s, @"(?:^@\w[\w_\s]*=[\s]*(?:'(.*)'$|(.*)$)|^(?:'(.*)'$|(.*)$))");
                if (mtc.Groups[1].Success) // Named parameter with single quote
                {
                    string origParam = mtc.Groups[1].Value;
                    // Runs of quotes are first collapsed to one and then doubled, so O'''Brien
                    // becomes O''Brien; the result replaces the original inside the entry, turning
                    // "@a = 'O'Brien'" into "@a = 'O''Brien'".
                    string modifiedParam = System.Text.RegularExpressions.Regex.Replace(origParam, @"[']+", "\'");
                    modifiedParam = System.Text.RegularExpressions.Regex.Replace(modifiedParam, @"[']+", "''");
                    fixedString = (!string.IsNullOrEmpty(modifiedParam)) ? s.Replace(origParam, modifiedParam) : s;
                }
                else if (mtc.Groups[2].Success) // Named parameter without single quote
                {
                    string origParam = mtc.Groups[2].Value;
                    string modifiedParam = System.Text.RegularExpressions.Regex.Replace(origParam, @"[']+", "\'");
                    modifiedParam = System.Text.RegularExpressions.Regex.Replace(modifiedParam, @"[']+", "''");

                    if (!string.IsNullOrEmpty(modifiedParam))
                    {
                        // Values that look numeric, such as 42, -3.5 or ,5, and the word null in
                        // any casing stay unquoted; anything else is wrapped in quotes, so "@n =
                        // abc" becomes "@n = 'abc'".
                        if (System.Text.RegularExpressions.Regex.IsMatch(modifiedParam,
                            @"^[+-]?(?:\d+\.?|,?\d*|\d*(\.?|,?)\d+)[\r\n]*$")
                            || modifiedParam.ToLower() == "null")
                        {
                            fixedString = s;
                        }
                        else
                        {
                            fixedString = s.Replace(origParam, "'" + modifiedParam + "'");
                        }
                    }
                    else
                    {
                        // An empty value, as in "@n =" with nothing after it, leaves the entry
                        // unchanged.
                        fixedString = s;
                    }
                }
                else if (mtc.Groups[3].Success) // Non-named parameter with single quote
                {
                    // A bare quoted value such as 'it's' has its inner quote doubled, giving
                    // 'it''s'.
                    string origParam = mtc.Groups[3].Value;
                    string modifiedParam = System.Text.RegularExpressions.Regex.Replace(origParam, @"[']+", "\'");
                    modifiedParam = System.Text.RegularExpressions.Regex.Replace(modifiedParam, @"[']+", "''");

                    fixedString = (!string.IsNullOrEmpty(modifiedParam)) ? s.Replace(origParam, modifiedParam) : s;
                }
                else if (mtc.Groups[4].Success) // Non-named parameter without single quote
                {
                    // Bare unquoted values follow the same rules as named ones, so abc becomes
                    // 'abc' while 7 and NULL stay as written.
                    string origParam = mtc.Groups[4].Value;
                    string modifiedParam = System.Text.RegularExpressions.Regex.Replace(origParam, @"[']+", "\'");
                    modifiedParam = System.Text.RegularExpressions.Regex.Replace(modifiedParam, @"[']+", "''");

                    if (!string.IsNullOrEmpty(modifiedParam))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(modifiedParam,
                            @"^[+-]?(?:\d+\.?|,?\d*|\d*(\.?|,?)\d+)[\r\n]*$")
                            || modifiedParam.ToLower() == "null")
                        {
                            fixedString = s;
                        }
                        else
                        {
                            fixedString = s.Replace(origParam, "'" + modifiedParam + "'");
                        }
                    }
                    else
                    {
                        fixedString = s;
                    }
                }
                sb.Append(fixedString);
            }
            if (sb.ToString().Length > 0)
            {
                // For example, the entries "@a = 1" and "x" produce " @a = 1,'x'".
                retVal = " " + sb;
            }
            return retVal;
        }

        public string GetConnectionString()
        {
            return this._connectionString;
        }

        /// <summary>
        /// Only _con is released here, since connections opened by ExecuteQuery are closed within
        /// that call; SuppressFinalize tells the runtime that no finalizer needs to run for this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            this.CloseConnection();
            GC.SuppressFinalize(this);
        }
    }
}

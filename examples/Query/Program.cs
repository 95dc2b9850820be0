// Runs one SQL statement through SqlDataAccess.ExecuteQuery and prints the column names, then each
// row, tab-separated. Usage: dotnet run --project examples/Query -- "<connection string>" "<sql>"
using System;
using System.Data;
using System.Linq;
using Service.Core;

namespace Query
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (SqlDataAccess db = new SqlDataAccess(args[0]))
            {
                try
                {
                    DataTable table = db.ExecuteQuery(args[1]);
                    Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                    foreach (DataRow row in table.Rows)
                    {
                        Console.WriteLine(string.Join("\t", row.ItemArray));
                    }
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
            }
        }
    }
}

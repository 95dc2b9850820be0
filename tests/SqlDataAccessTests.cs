using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SqlServer;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Each test runs through both copies of SqlDataAccess; ExecuteQuery runs against the SQL Server
    /// stand-in (stubs/SqlServer), started once on a free loopback port.
    /// </summary>
    public class SqlDataAccessTests
    {
        /// <summary>
        /// Only the port of the server is kept; its listener goes on running on background threads
        /// for the rest of the test run.
        /// </summary>
        private static readonly string ConnectionString =
            "Server=127.0.0.1," + new TdsServer(0).Port + ";User ID=sa;Password=any;Encrypt=False";

        /// <summary>
        /// Fresh instances on each call, so a test that disposes its copies leaves nothing disposed
        /// for another test.
        /// </summary>
        private static dynamic[] Copies()
        {
            return new dynamic[]
            {
                new Service.Core.SqlDataAccess(ConnectionString),
                new Jaltelio.Common.Logic.ServiceCore.SqlDataAccess(ConnectionString),
            };
        }

        [Fact]
        public void GenerateParamWritesTheDeclarationAndTheValue()
        {
            string n = Environment.NewLine;
            foreach (dynamic db in Copies())
            {
                // Strings are expected wrapped in % wildcards, with quotes doubled and a space
                // before the line break, so O'Brien gives '%O''Brien%'; every other type puts the
                // line break right after the equals sign.
                Assert.Equal("Declare @name as nvarchar(50)" + n + "set @name = '%O''Brien%' " + n, db.GenerateParam<string>("name", "nvarchar(50)", "O'Brien"));
                Assert.Equal("Declare @id as int" + n + "set @id = " + n + "42", db.GenerateParam<int>("id", "int", 42));
                Assert.Equal("Declare @on as bit" + n + "set @on = " + n + "1", db.GenerateParam<bool>("on", "bit", true));
                Assert.Equal("Declare @off as bit" + n + "set @off = " + n + "0", db.GenerateParam<bool>("off", "bit", false));
                // A null is expected as the bare word null with a space on each side, and decimals
                // and dates in quotes, the date to the millisecond.
                Assert.Equal("Declare @x as int" + n + "set @x = " + n + " null ", db.GenerateParam<int?>("x", "int", null));
                Assert.Equal("Declare @price as decimal(9,2)" + n + "set @price = " + n + "'12.5'", db.GenerateParam<decimal>("price", "decimal(9,2)", 12.5m));
                Assert.Equal("Declare @day as datetime" + n + "set @day = " + n + "'2026-12-13T14:05:06.000'", db.GenerateParam<DateTime>("day", "datetime", new DateTime(2026, 12, 13, 14, 5, 6)));
            }
        }

        [Fact]
        public void ExecuteQueryWithParametersStoresAndReadsRows()
        {
            int copy = 0;
            foreach (dynamic db in Copies())
            {
                using (db)
                {
                    // The copy index in the name keeps the second copy from creating a table that
                    // already exists in the shared database.
                    string table = "people" + copy++;
                    Assert.Equal(ConnectionString, db.GetConnectionString());
                    db.ExecuteQuery("create table " + table + " (id integer, name text, score real, active integer)");
                    foreach (object[] person in new[] { new object[] { 1, "Ann", 1.5, true }, new object[] { 2, "Bob", 2.25, false } })
                    {
                        db.ExecuteQuery("insert into " + table + " values (@id, @name, @score, @active)", new List<SqlParameter>
                        {
                            new SqlParameter("@id", person[0]),
                            new SqlParameter("@name", person[1]),
                            new SqlParameter("@score", person[2]),
                            new SqlParameter("@active", person[3]),
                        });
                    }

                    DataTable rows = db.ExecuteQuery("select id, name, score, active from " + table + " order by id");

                    Assert.Equal(new[] { "id", "name", "score", "active" }, new[] { rows.Columns[0].ColumnName, rows.Columns[1].ColumnName, rows.Columns[2].ColumnName, rows.Columns[3].ColumnName });
                    Assert.Equal(2, rows.Rows.Count);
                    Assert.Equal(new object[] { 1L, "Ann", 1.5, 1L }, rows.Rows[0].ItemArray);
                    Assert.Equal(new object[] { 2L, "Bob", 2.25, 0L }, rows.Rows[1].ItemArray);
                }
            }
        }

        [Fact]
        public void GenerateParamBeforeAQueryDeclaresItsVariable()
        {
            int copy = 0;
            foreach (dynamic db in Copies())
            {
                string table = "names" + copy++;
                db.ExecuteQuery("create table " + table + " (name text); insert into " + table + " values ('Ann'), ('Joanna'), ('Bob')");

                // The parameter holds %ann%, and SQLite's LIKE ignores ASCII case, so Ann and
                // Joanna match and Bob does not.
                DataTable rows = db.ExecuteQuery(db.GenerateParam<string>("name", "nvarchar(50)", "ann") + "select name from " + table + " where name like @name order by name");

                Assert.Equal(2, rows.Rows.Count);
                Assert.Equal("Ann", rows.Rows[0][0]);
                Assert.Equal("Joanna", rows.Rows[1][0]);
            }
        }

        [Fact]
        public void ExecuteQueryShapesTheTable()
        {
            foreach (dynamic db in Copies())
            {
                DataTable repeated = db.ExecuteQuery("select 1 as id, 2 as id");
                Assert.Equal(2, repeated.Columns.Count);
                Assert.Equal("id", repeated.Columns[0].ColumnName);
                Assert.StartsWith("id", repeated.Columns[1].ColumnName);
                // Substring(2) drops the leading id, leaving the Guid text appended to the
                // repeated name.
                Assert.True(Guid.TryParse(repeated.Columns[1].ColumnName.Substring(2), out _));
                Assert.Equal(new object[] { 1L, 2L }, repeated.Rows[0].ItemArray);

                DataTable empty = db.ExecuteQuery("select 1 as id where 1 = 0");
                Assert.Empty(empty.Columns);
                Assert.Empty(empty.Rows);
            }
        }

        [Fact]
        public void ExecuteQueryFailureThrowsWithTheServerMessage()
        {
            foreach (dynamic db in Copies())
            {
                // Assert.Throws checks the exact type, so a plain Exception is required, wrapping
                // the SqlException and copying its message, which carries SQLite's text.
                Exception error = Assert.Throws<Exception>(() => (object)db.ExecuteQuery("select * from nowhere"));
                SqlException inner = Assert.IsType<SqlException>(error.InnerException);
                Assert.Equal(inner.Message, error.Message);
                Assert.Contains("no such table: nowhere", error.Message);
            }
        }
    }
}

/*
 * Pins down SqlHelper's observable contract against the running server: return values for success,
 * the sentinel values for failure or missing input, and identifier quoting. Both forms of each
 * call are checked: the instance form uses the connection string given to the constructor, and the
 * overload takes it explicitly. Every test that writes data gets a fresh database, so tests
 * sharing one server cannot see each other's tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SDK.TALTANO.Common;
using Xunit;

/// <summary>
/// xUnit builds one fixture for the whole class, so all tests share one server process and one
/// password.
/// </summary>
public class SqlHelperTests : IClassFixture<SqlServerStandIn>
{
    private readonly SqlServerStandIn _server;

    public SqlHelperTests(SqlServerStandIn server)
    {
        _server = server;
    }

    [Fact]
    public void CheckDatabaseExistsIsFalseUntilCreateDatabase()
    {
        // Format "N" gives 32 hex digits with no hyphens, so the name is unique and still a plain
        // identifier.
        string name = "db" + Guid.NewGuid().ToString("N");
        Assert.False(SqlHelper.CheckDatabaseExists(name, "sa", _server.Password));
        Assert.True(SqlHelper.CreateDatabase(name, "sa", _server.Password));
        Assert.True(SqlHelper.CheckDatabaseExists(name, "sa", _server.Password));
        // Without a password both calls take the one in the setting MSSQL_SA_PASSWORD.
        Environment.SetEnvironmentVariable("MSSQL_SA_PASSWORD", _server.Password);
        // Setting the variable affects the whole test process, not just this test; the "b" suffix
        // avoids reusing the database created above.
        Assert.True(SqlHelper.CreateDatabase(name + "b"));
        Assert.True(SqlHelper.CheckDatabaseExists(name + "b"));
    }

    [Fact]
    public void CreateDatabaseKeepsABracketInTheName()
    {
        // A closing bracket would end a bracketed identifier, so the name must survive both the
        // create and the lookup unchanged.
        string name = "a]b" + Guid.NewGuid().ToString("N");
        Assert.True(SqlHelper.CreateDatabase(name, "sa", _server.Password));
        Assert.True(SqlHelper.CheckDatabaseExists(name, "sa", _server.Password));
    }

    [Fact]
    public void CheckTableExistsFindsCreatedTablesOnly()
    {
        SqlHelper helper = _server.NewDatabase();
        helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT)");
        // The apostrophe checks that a name containing a quote is still found by CheckTableExists.
        helper.ExecuteNonQuery("CREATE TABLE [O'Hara] (Id INT)");
        Assert.True(helper.CheckTableExists("Orders"));
        Assert.True(helper.CheckTableExists("O'Hara"));
        Assert.False(helper.CheckTableExists("Missing"));
    }

    [Fact]
    public void GetTableNameListListsTheUserTables()
    {
        SqlHelper helper = _server.NewDatabase();
        helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT)");
        helper.ExecuteNonQuery("CREATE TABLE Customers (Id INT)");
        // The view must not appear in the result; the list is sorted before comparing because its
        // order is not asserted.
        helper.ExecuteNonQuery("CREATE VIEW OrderIds AS SELECT Id FROM Orders");
        Assert.Equal(new[] { "Customers", "Orders" }, helper.GetTableNameList().OrderBy(n => n));
    }

    [Fact]
    public void ExecuteScalarCountsThroughEitherConnectionString()
    {
        SqlHelper helper = _server.NewDatabase();
        helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT)");
        helper.ExecuteNonQuery("INSERT INTO Orders VALUES (1), (2), (3)");
        Assert.Equal(3, helper.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
        Assert.Equal(3, new SqlHelper().ExecuteScalar(helper.ConnectString, "SELECT COUNT(*) FROM Orders"));
    }

    [Fact]
    public void ExecuteNonQueryReturnsTheRowCount()
    {
        SqlHelper helper = _server.NewDatabase();
        // ADO.NET reports -1 rows for statements other than INSERT, UPDATE and DELETE, so the DDL
        // yields -1 while the insert yields 2.
        Assert.Equal(-1, helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT)"));
        Assert.Equal(2, helper.ExecuteNonQuery("INSERT INTO Orders VALUES (1), (2)"));
        Assert.Equal(1, new SqlHelper().ExecuteNonQuery(helper.ConnectString, "UPDATE Orders SET Id = 5 WHERE Id = 2"));
    }

    [Fact]
    public void GetDataTableReadsRowsAndValues()
    {
        SqlHelper helper = _server.NewDatabase();
        helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT, Item NVARCHAR(20), Price FLOAT)");
        helper.ExecuteNonQuery("INSERT INTO Orders VALUES (1, 'pen', 1.5), (2, NULL, 3)");
        DataTable table = helper.GetDataTable("SELECT Id, Item, Price FROM Orders ORDER BY Id");
        // Assert.Equal compares elements with Equals, so the INT column must come back as a long
        // (1L, not 1), FLOAT as double, and NULL as DBNull.Value.
        Assert.Equal(new object[] { 1L, "pen", 1.5 }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { 2L, DBNull.Value, 3.0 }, table.Rows[1].ItemArray);
        Assert.Equal(2, new SqlHelper().GetDataTable(helper.ConnectString, "SELECT Id FROM Orders").Rows.Count);
    }

    [Fact]
    public void ExcuteTransactionAppliesAllOrNothing()
    {
        SqlHelper helper = _server.NewDatabase();
        helper.ExecuteNonQuery("CREATE TABLE Orders (Id INT)");
        Assert.True(helper.ExcuteTransaction(new List<string> { "INSERT INTO Orders VALUES (1)", "INSERT INTO Orders VALUES (2)" }));
        // The second statement fails on the missing table, so the insert of 3 must be undone. The
        // count stays at the 2 rows from the first call.
        Assert.False(new SqlHelper().ExcuteTransaction(helper.ConnectString,
            new List<string> { "INSERT INTO Orders VALUES (3)", "INSERT INTO Missing VALUES (4)" }));
        Assert.Equal(2, helper.ExecuteScalar("SELECT COUNT(*) FROM Orders"));
    }

    [Fact]
    public void FailingQueriesGiveNullOrAnEmptyList()
    {
        SqlHelper helper = _server.NewDatabase();
        // Failures surface as null, an empty list or false rather than exceptions; new SqlHelper()
        // carries no connection string.
        Assert.Null(helper.GetDataTable("SELECT * FROM Missing"));
        Assert.Empty(new SqlHelper().GetTableNameList());
        Assert.False(new SqlHelper().CheckTableExists("Orders"));
    }

    [Fact]
    public void MissingConnectionStringOrCommandReturnsWithoutConnecting()
    {
        var helper = new SqlHelper();
        // -1 is the sentinel for a missing connection string or an empty command. An empty or null
        // statement list gives false.
        Assert.Equal(-1, helper.ExecuteScalar("SELECT 1"));
        Assert.Equal(-1, helper.ExecuteScalar(null, "SELECT 1"));
        Assert.Equal(-1, helper.ExecuteNonQuery("SELECT 1"));
        Assert.Equal(-1, new SqlHelper("Server=.").ExecuteNonQuery(""));
        Assert.Null(helper.GetDataTable("Server=.", ""));
        Assert.False(helper.ExcuteTransaction(new List<string>()));
        Assert.False(new SqlHelper("Server=.").ExcuteTransaction(null));
    }
}

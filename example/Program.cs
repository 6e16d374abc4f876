/*
 * Runs a fixed series of SqlHelper calls against the database named on the command line and prints
 * each result. The static methods check for the database and create it with sa credentials alone.
 * Only then is an instance built on a connection string naming that database, so every later call
 * runs inside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using SDK.TALTANO.Common;

// Does a WinForms tool's part: sets up a database and a table through SqlHelper, then reads them.
class Program
{
    static void Main(string[] args)
    {
        // The database name is required: with no arguments, args[0] throws
        // IndexOutOfRangeException.
        string database = args[0];
        string password = Environment.GetEnvironmentVariable("MSSQL_SA_PASSWORD");

        bool databaseExists = SqlHelper.CheckDatabaseExists(database, "sa", password);
        Console.WriteLine("CheckDatabaseExists: " + databaseExists);
        if (!databaseExists)
            Console.WriteLine("CreateDatabase: " + SqlHelper.CreateDatabase(database, "sa", password));

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = ".", InitialCatalog = database, UserID = "sa", Password = password
        };
        var helper = new SqlHelper(builder.ConnectionString);

        bool tableExists = helper.CheckTableExists("Visits");
        Console.WriteLine("CheckTableExists: " + tableExists);
        if (!tableExists)
            Console.WriteLine("ExecuteNonQuery: " + helper.ExecuteNonQuery("CREATE TABLE Visits (Id INT, Note NVARCHAR(50))"));

        Console.WriteLine("ExcuteTransaction: " + helper.ExcuteTransaction(new List<string>
        {
            "INSERT INTO Visits (Id, Note) VALUES (1, 'first')",
            "INSERT INTO Visits (Id, Note) VALUES (2, 'second')"
        }));
        // The table is only created when missing, and Id has no key, so every run inserts the same
        // two rows again. The count reads 2 after the first run and 4 after the second.
        Console.WriteLine("ExecuteScalar: " + helper.ExecuteScalar("SELECT COUNT(*) FROM Visits"));
        Console.WriteLine("GetTableNameList: " + string.Join(", ", helper.GetTableNameList()));
        foreach (DataRow row in helper.GetDataTable("SELECT Id, Note FROM Visits").Rows)
            Console.WriteLine("GetDataTable: " + string.Join(", ", row.ItemArray));
    }
}

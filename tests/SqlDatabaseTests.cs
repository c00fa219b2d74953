/*
 * Checks SqlDatabase in two ways. Offline serves the tests that only build text, types or
 * parameters. Server() connects through SqlClient to the TDS server started once for the class,
 * and each test there gets its own SQLite-backed database named after it. Product builds the
 * sample unit used by the type and procedure checks.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.CompilerServices;
using ALBELOR.Data;
using Xunit;

public class SqlDatabaseTests
{
    /// <summary>
    /// Offline is used only by tests of strings, column types and parameters; every test that
    /// executes SQL uses Server() instead.
    /// </summary>
    static readonly SqlDatabase Offline = new SqlDatabase("db1", "sales", "sa", "pw");
    /// <summary>
    /// One server is started for the whole class on a free port, with its database files in a new
    /// temporary folder; type initialisation runs this before Server first reads Port.
    /// </summary>
    static readonly int Port = Stubs.SqlServer.Start(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

    // Each test has a database of its own on the stand-in, named after the test.
    static SqlDatabase Server([CallerMemberName] string db = "")
    {
        // The "host,port" server string points SqlClient at the loopback port; through
        // CallerMemberName the database is, e.g., "GetsTheServersDate", opened as
        // GetsTheServersDate.db in the server's folder.
        return new SqlDatabase("127.0.0.1," + Port, db, "sa", "secret");
    }

    static string Lines(string text)
    {
        // The expected procedure and identity texts use Environment.NewLine, so writing them with
        // "\n" keeps them readable on any platform.
        return text.Replace("\n", Environment.NewLine);
    }

    static Unit Product(bool identity)
    {
        var unit = new Unit { DbName = "Product", HasDatabaseIdentity = identity };
        new Field(unit, "Id", "auto");
        new Field(unit, "Name", "string") { Size = 50 };
        new Field(unit, "Price", "decimal");
        // Total is not a column, so CreateTableProcsLinesUpParamsNamesAndValues expects it in
        // neither the parameters nor the INSERT.
        new Field(unit, "Total", "money") { IsColumn = false };
        return unit;
    }

    [Fact]
    public void ConnectionStringFromParts()
    {
        Assert.Equal("Server=db1;Database=sales;Trusted_Connection=True;", SqlDatabase.SqlDsn("db1", "sales", null, null));
        // Given user and password, the DSN turns Trusted_Connection off and appends UID and PWD
        // with no trailing semicolon.
        Assert.Equal("Server=db1;Database=sales;Trusted_Connection=False;UID=sa;PWD=pw", Offline.DSN);
    }

    [Fact]
    public void ShortNameFromEitherConnectionString()
    {
        Assert.Equal("db1.sales", Offline.GetShortDbName());
        // Both upper- and lower-case keys must be read from a given connection string.
        Assert.Equal("db2.hr", new SqlDatabase("SERVER=db2;database=hr;").GetShortDbName());
    }

    [Fact]
    public void DbTypeGivesColumnTypesAndRefusesUnknown()
    {
        SqlDatabase db = Offline;
        Unit unit = Product(true);
        Assert.Equal("int identity (1,1)", db.DbType(unit.Fields[0]));
        Assert.Equal("int", db.DbType(Product(false).Fields[0]));
        Assert.Equal("varchar(50)", db.DbType(unit.Fields[1]));
        Assert.Equal("decimal(28,8)", db.DbType(unit.Fields[2]));
        unit.Fields[2].Precision = 10;
        unit.Fields[2].Scale = 2;
        Assert.Equal("decimal(10,2)", db.DbType(unit.Fields[2]));
        Assert.Equal("varbinary(max)", db.DbType(new Field(unit, "Data", "bytes")));
        // An unknown type word such as "blob" must throw DatabaseException rather than yield some
        // column type.
        Assert.Throws<DatabaseException>(() => db.DbType(new Field(unit, "Photo", "blob")));
    }

    [Fact]
    public void GetParameterIsTypedAndRefusesUnknown()
    {
        SqlDatabase db = Offline;
        var p = (SqlParameter)db.GetParameter(3, "decimal", true);
        // Decimal parameters get precision 28 and scale 8, the same as DbType's default
        // decimal(28,8), and required gives IsNullable false.
        Assert.Equal(("@p3", SqlDbType.Decimal, (byte)28, (byte)8, false), (p.ParameterName, p.SqlDbType, p.Precision, p.Scale, p.IsNullable));
        p = (SqlParameter)db.GetParameter(1, "bool", false);
        // bool maps to SmallInt and is nullable when not required.
        Assert.Equal((SqlDbType.SmallInt, true), (p.SqlDbType, p.IsNullable));
        Assert.Throws<DatabaseException>(() => db.GetParameter(1, "blob", false));
    }

    [Fact]
    public void CreateTableProcsLinesUpParamsNamesAndValues()
    {
        SqlDatabase db = Offline;
        var procs = db.CreateTableProcs(Product(true));
        Assert.Equal("IF EXISTS( SELECT * FROM sysobjects WHERE name = 'Insert_Product' and type='P' ) DROP PROC [dbo].[Insert_Product]", procs[0]);
        Assert.Equal(Lines("CREATE PROC [dbo].[Insert_Product]\n\n\t@p1 varchar(50),\n\t@p2 decimal(28,8)\nAS\nINSERT INTO [dbo].[Product] (\n\t[Name],\n\t[Price]\n)\nVALUES (\n@p1,\n@p2\n)\n"), procs[1]);
        // Without identity, Id takes @p1 and Name and Price shift to @p2 and @p3; with identity Id
        // is left out and Name starts at @p1.
        Assert.Contains(Lines("\t@p1 int,\n\t@p2 varchar(50),\n\t@p3 decimal(28,8)\nAS"), (string)db.CreateTableProcs(Product(false))[1]);
    }

    [Fact]
    public void IdentSQLWritesAnExplicitId()
    {
        SqlDatabase db = Server();
        string sql = db.IdentSQL("T", "insert into [dbo].[T] ([Id]) values (7)");
        // The exact text is checked first, and then executing it must store the explicit 7 in the
        // identity column.
        Assert.Equal(Lines("set IDENTITY_INSERT [dbo].[T] ON;\ninsert into [dbo].[T] ([Id]) values (7);\nset IDENTITY_INSERT [dbo].[T] OFF;\n"), sql);
        db.ExecSQL("create table [T] ([Id] int identity (1,1))");
        db.ExecSQL(sql);
        Assert.Equal(7, db.ExecSQLScalar("select [Id] from [T]"));
    }

    [Fact]
    public void GetsTheServersDate()
    {
        Assert.InRange(Server().GetCurrentDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void TableIsMadeRenamedAndDropped()
    {
        SqlDatabase db = Server();
        db.ExecSQL("create table [Old] ([Id] int)");
        Assert.True(db.TableExists("Old"));
        db.RenameTable("Old", "New");
        Assert.False(db.TableExists("Old"));
        Assert.True(db.TableExists("New"));
        db.DropTable("New");
        Assert.False(db.TableExists("New"));
        // Dropping a table that no longer exists must not throw.
        db.DropTable("New");
    }

    [Fact]
    public void ServerErrorComesOutAsDatabaseException()
    {
        // Renaming a missing table fails on the server, and Run must wrap the SqlException as the
        // inner exception.
        var ex = Assert.Throws<DatabaseException>(() => Server().RenameTable("Missing", "Other"));
        Assert.IsType<SqlException>(ex.InnerException);
    }

    [Fact]
    public void ClearDropsEveryTableAndClosesItsCommands()
    {
        SqlDatabase db = Server();
        string[] tables = { "A", "B", "C" };
        foreach (string table in tables)
            db.ExecSQL("create table [" + table + "] ([Id] int)");
        db.Clear();
        Assert.DoesNotContain(tables, db.TableExists);
        // After Clear, GetCommand gives null and no command may be left open.
        Assert.Null(db.GetCommand(null, null));
        Assert.Equal(0, db.OpenCommandCount);
    }

    [Fact]
    public void CommandRunsInTheCallersTransaction()
    {
        SqlDatabase db = Server();
        db.ExecSQL("create table [T] ([Id] int)");
        // Rollback runs first, so the count is 0 after it and 1 once the committed insert lands.
        foreach (bool commit in new[] { false, true })
        {
            using IDbConnection conn = db.GetConnection();
            IDbTransaction trans = conn.BeginTransaction();
            // GetCommand must run the insert inside trans on its connection; otherwise the
            // rollback pass would leave a row behind.
            db.GetCommand("insert into [T] values (1)", trans).ExecuteNonQuery();
            if (commit)
                trans.Commit();
            else
                trans.Rollback();
            Assert.Equal(commit ? 1 : 0, db.ExecSQLScalar("select count(*) from [T]"));
        }
    }
}

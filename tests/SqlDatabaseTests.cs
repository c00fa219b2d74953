using System;
using System.Data;
using System.Data.SqlClient;
using ALBELOR.Data;
using Xunit;

public class SqlDatabaseTests
{
    static readonly SqlDatabase Offline = new SqlDatabase("db1", "sales", "sa", "pw");
    static string Lines(string text)
    {
        return text.Replace("\n", Environment.NewLine);
    }

    static Unit Product(bool identity)
    {
        var unit = new Unit { DbName = "Product", HasDatabaseIdentity = identity };
        new Field(unit, "Id", "auto");
        new Field(unit, "Name", "string") { Size = 50 };
        new Field(unit, "Price", "decimal");
        new Field(unit, "Total", "money") { IsColumn = false };
        return unit;
    }

    [Fact]
    public void ConnectionStringFromParts()
    {
        Assert.Equal("Server=db1;Database=sales;Trusted_Connection=True;", SqlDatabase.SqlDsn("db1", "sales", null, null));
        Assert.Equal("Server=db1;Database=sales;Trusted_Connection=False;UID=sa;PWD=pw", Offline.DSN);
    }

    [Fact]
    public void ShortNameFromEitherConnectionString()
    {
        Assert.Equal("db1.sales", Offline.GetShortDbName());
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
        Assert.Throws<DatabaseException>(() => db.DbType(new Field(unit, "Photo", "blob")));
    }

    [Fact]
    public void GetParameterIsTypedAndRefusesUnknown()
    {
        SqlDatabase db = Offline;
        var p = (SqlParameter)db.GetParameter(3, "decimal", true);
        Assert.Equal(("@p3", SqlDbType.Decimal, (byte)28, (byte)8, false), (p.ParameterName, p.SqlDbType, p.Precision, p.Scale, p.IsNullable));
        p = (SqlParameter)db.GetParameter(1, "bool", false);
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
        Assert.Contains(Lines("\t@p1 int,\n\t@p2 varchar(50),\n\t@p3 decimal(28,8)\nAS"), (string)db.CreateTableProcs(Product(false))[1]);
    }
}

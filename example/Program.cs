// Shows what SqlDatabase does. Arguments: server, database, user, password.
using System;
using System.Collections.Generic;
using ALBELOR.Data;

// All four arguments are read by position, so running with fewer than four throws before any
// connection is made.
var db = new SqlDatabase(args[0], args[1], args[2], args[3]);
try
{
    Console.WriteLine("database: " + db.GetShortDbName());
    Console.WriteLine("server date: " + db.GetCurrentDateTime());
    var unit = new Unit { DbName = "Product", HasDatabaseIdentity = true };
    // Each Field adds itself to unit.Fields in its constructor, so the new object need not be
    // kept.
    new Field(unit, "Id", "auto");
    new Field(unit, "Name", "string") { Size = 50 };
    new Field(unit, "Price", "decimal");
    var columns = new List<string>();
    foreach (Field fld in unit.Fields)
    {
        Console.WriteLine(fld.Name + ": " + db.DbType(fld));
        columns.Add("[" + fld.Name + "] " + db.DbType(fld));
    }
    // The columns come from DbType in field order; Id becomes "[Id] int identity (1,1)" because
    // the unit has a database identity.
    db.ExecSQL("create table [Product] (" + string.Join(", ", columns) + ")");
    Console.WriteLine("Product exists: " + db.TableExists("Product"));
    foreach (string sql in db.CreateTableProcs(unit))
        Console.WriteLine(sql);
    db.RenameTable("Product", "Item");
    Console.WriteLine("after RenameTable, Product exists: " + db.TableExists("Product") + ", Item exists: " + db.TableExists("Item"));
    // Clear drops every table, so Item is reported missing afterwards.
    db.Clear();
    Console.WriteLine("after Clear, Item exists: " + db.TableExists("Item"));
}
catch (DatabaseException ex)
{
    // Only DatabaseException is caught here; any other exception ends the program.
    Console.WriteLine("database error: " + ex.Message);
}

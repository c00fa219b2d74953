/*
 * Adapts the shared Database base class to Microsoft SQL Server. The constructors set the identity
 * suffix, the "[dbo]." object prefix and the connection string, and the overrides supply SqlClient
 * connections, commands and typed parameters. Schema helpers turn Field and Unit metadata into SQL
 * Server column types, DROP and RENAME statements, and one generated insert procedure per table.
 * That procedure's parameter list, column list and value list come from three passes of
 * BuildProcParams over the same fields. Both constructors call Init before they set DSN.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace ALBELOR.Data
{
    public class SqlDatabase : Database
    {
        /// <summary>
        /// Shared setup for both constructors. SCOPE_IDENTITY() returns the identity value
        /// generated in the same scope, so appending it to an insert batch makes the batch return
        /// the new key.
        /// </summary>
        private void Init()
        {
            //default identity separator
            InsideIdentity = "; select SCOPE_IDENTITY()";

            // MS SQLServer uses the "[dbo].[tablename]" format for naming objects, so use that as the prefix
            ObjectPrefix = "[dbo].";
        }

        public SqlDatabase(string dsn)
        {
            Init();
            DSN = dsn;
        }


        public SqlDatabase(string server, string dbname, string user, string pwd)
        {
            Init();
            DSN = SqlDsn(server, dbname, user, pwd);
        }

        protected override bool IsDatabaseException(Exception ex)
        {
            return ex is SqlException || base.IsDatabaseException(ex);
        }
        /// <summary>
        /// A null user selects Windows integrated security and ignores pwd. Any other user, even an
        /// empty one, switches to a SQL login with UID and PWD. For example, ("srv", "db", null,
        /// "x") gives "Server=srv;Database=db;Trusted_Connection=True;".
        /// </summary>
        public static string SqlDsn(string server, string database, string user, string pwd)
        {
            string dsn = "Server=" + server + ";Database=" + database + ";Trusted_Connection=";
            if (user == null)
                dsn += "True;";
            else
                dsn += "False;UID=" + user + ";PWD=" + pwd;
            return dsn;
        }


        public override DateTime GetCurrentDateTime()
        {
            // GETDATE() reads the database server's clock rather than the local machine's. The
            // cast throws if the scalar comes back null.
            return  (DateTime) ExecSQLScalar("select GETDATE() as [CurrentDateTime]");
        }


        public const string InsertProcPrefix = "Insert_";

        
        protected override IDbConnection NewConnection()
        {
            return new SqlConnection(DSN);
        }

        /// <summary>
        /// A null sql returns null without touching OpenCommandCount. Every other call increments
        /// the counter. With a transaction, the command reuses that transaction's connection,
        /// because SqlClient requires a command's connection and transaction to match.
        /// </summary>
        public override IDbCommand GetCommand(string sql,IDbTransaction trans)
        {
            if (sql == null) return null;
            OpenCommandCount++;
            SqlCommand cmd = new SqlCommand(sql);
            if (trans == null)
                cmd.Connection = (SqlConnection)GetConnection();
            else
            {
                cmd.Connection = (SqlConnection) trans.Connection;
                cmd.Transaction = (SqlTransaction) trans;
            }
            return cmd;
        }

        /// <summary>
        /// Maps the type names to SqlDbType, with "bool" stored as SmallInt to match the smallint
        /// column that DbType creates. When required is false the parameter is marked nullable.
        /// Names without a case here, such as "bytes", throw DatabaseException.
        /// </summary>
        public override IDbDataParameter GetParameter(int i,string datatype,bool required)
        {
            SqlDbType t;

            switch (datatype)
            {
                case "bool":
                    t = SqlDbType.SmallInt;
                    break;
                case "auto":
                case "id":
                case "int":
                    t = SqlDbType.Int;
                    break;
                case "string":
                    t = SqlDbType.NVarChar;
                    break;
                case "short":
                    t = SqlDbType.SmallInt;
                    break;
                case "money":
                    t = SqlDbType.Money;
                    break;
                case "decimal":
                    t = SqlDbType.Decimal;
                    break;
                case "text":
                    t = SqlDbType.NText;
                    break;
                case "double":
                    t = SqlDbType.Float;
                    break;
                case "float":
                    t = SqlDbType.Real;
                    break;
                case "datetime":
                    t = SqlDbType.DateTime;
                    break;
                case "byte": 
                    t = SqlDbType.TinyInt;
                    break;
                case "guid":
                    t = SqlDbType.UniqueIdentifier;
                    break;
                default:
                    throw new DatabaseException("Unknown SQL param type: " + datatype);
            }
            SqlParameter p= new SqlParameter(ParamName(i), t);
            p.IsNullable = !required;
            // Decimal parameters are fixed at precision 28 and scale 8, the same default that
            // DbType uses when a field's precision is 0.
            if (t == SqlDbType.Decimal)
            {
                p.Precision = 28;
                p.Scale = 8;
            }
            return p;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal; for example O'Brien
        /// becomes O''Brien. Null becomes an empty string.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        public override void RenameTable(string oldname,string name)
        {
            // sp_rename receives both names as quoted string literals, so each one goes through
            // SqlLiteral.
            ExecSQL("exec sp_rename '" + SqlLiteral(oldname) + "' , '" + SqlLiteral(name) +  "'");
        }

        private string SetIdInsertSQL(string table, bool on)
        {
            string mode = on ? " ON" : " OFF";
            return "set IDENTITY_INSERT " + SQLPrefixTableName(table) + mode + ";" + Environment.NewLine;
        }

        /// <summary>
        /// Wraps sql between IDENTITY_INSERT ON and OFF so explicit values can be written into an
        /// identity column. The result is three lines: set ON, the statement, then set OFF.
        /// </summary>
        public override string IdentSQL(string table, string sql)
        {
            return SetIdInsertSQL(table, true) + sql + ";" + Environment.NewLine + SetIdInsertSQL(table, false);
        }

        public override void DropTable(string name)
        {
            string tname = SQLPrefixTableName(name);
            // The prefixed name serves twice: escaped inside object_id(...) and raw as the drop
            // target. The exists guard means a missing table, or a non-table object with that
            // name, is left alone instead of raising an error.
            ExecSQL("if exists (select * from sysobjects where id = object_id(N'" + SqlLiteral(tname) + "') and OBJECTPROPERTY(id, N'IsUserTable') = 1) drop table " + tname);
        }
        /// <summary>
        /// "auto" becomes an identity(1,1) column only when the owning unit has a database
        /// identity; otherwise it is a plain int.
        /// </summary>
        public override string DbType(Field fld)
        {
            string type;
            switch (fld.DbType)
            {
                case "auto":
                    if (fld.Unit.HasDatabaseIdentity)
                        type = "int identity (1,1)";
                    else
                        type = "int";
                    break;
                case "id":
                    type = "int";
                    break;
                case "bool":
                    type = "smallint";
                    break;
                case "byte":
                    type = "tinyint";
                    break;
                case "decimal":
                    int precision = fld.Precision;
                    int scale = fld.Scale;
                    // A precision of 0 means the field set none, so both precision and scale are
                    // replaced. A field with precision 0 and scale 2 becomes decimal(28,8), while
                    // precision 10 and scale 2 gives decimal(10,2).
                    if (precision == 0)
                    {
                        precision=28;
                        scale = 8;
                    }
                    type = "decimal(" + precision.ToString() + "," + scale.ToString()  + ")";
                    break;
                case "money":
                    type = "money";
                    break;
                case "datetime":
                    type = "datetime";
                    break;
                case "double":
                    type = "float";
                    break;
                case "float":
                    type = "real";
                    break;
                case "short":
                    type = "smallint";
                    break;
                case "int":
                    type = "int";
                    break;
                case "text":
                    type = "text";
                    break;
                case "string":
                    type = "varchar(" + fld.Size.ToString() + ")";
                    break;
                case "bytes":
                    type = "varbinary(max)";
                    break;
                case "guid":
                    type = "uniqueidentifier";
                    break;
                default:
                    throw new DatabaseException("unknown type " + fld.DbType);
            }
            return type;
        }

        /// <summary>
        /// Returns two statements: a conditional drop, then the CREATE PROC. They stay separate
        /// because CREATE PROC must begin its own batch. For a unit whose DbName is Orders, the
        /// procedure is named Insert_Orders and gets the object prefix.
        /// </summary>
        public override IList CreateTableProcs(Unit unit)
        {
            string procname = InsertProcPrefix + unit.DbName;
            string fullprocname = SQLPrefixName(procname);
            ArrayList statements = new ArrayList();
            statements.Add("IF EXISTS( SELECT * FROM sysobjects WHERE name = '" + procname + "' and type='P' ) DROP PROC " + fullprocname);
            StringBuilder sql = new StringBuilder();

            sql.Append("CREATE PROC " + fullprocname + Environment.NewLine + Environment.NewLine);
            BuildProcParams(sql,unit,ProcModes.Param);
            sql.Append("AS" + Environment.NewLine);
            sql.Append("INSERT INTO " + SQLPrefixTableName(unit.DbName) + " (" + Environment.NewLine);
            BuildProcParams(sql, unit, ProcModes.Name);
            sql.Append(")" + Environment.NewLine + "VALUES (" + Environment.NewLine);
            BuildProcParams(sql, unit, ProcModes.Value);
            sql.Append(")" + Environment.NewLine);
            statements.Add(sql.ToString());
            return statements;
        }

        enum ProcModes {Param,Name,Value};
        private void BuildProcParams(StringBuilder sql, Unit unit,ProcModes mode)
        {
            int i = 0;
            foreach (Field fld in unit.Fields)
            {
                if (fld.IsColumn)
                {
                    if (!(unit.HasDatabaseIdentity && fld.IsAutoCounter))
                    {
                        // i is incremented before it is used, so numbering starts at @p1. The
                        // comma and line break appear only before the second and later entries.
                        if (i++ > 0)
                            sql.Append("," + Environment.NewLine);
                        string str;
                        switch (mode)
                        {
                            case ProcModes.Param:
                                str="\t@p" + i.ToString() + " " + DbType(fld);
                                break;
                            case ProcModes.Name:
                                str ="\t"  + SQLName(fld);
                                break;
                            case ProcModes.Value:
                                str = "@p" + i.ToString();
                                break;
                            default:
                                str = null;
                                break;
                        }
                        sql.Append(str);
                    }
                }
            }
            sql.Append(Environment.NewLine);
        }

        public override bool TableExists(string tab)
        {
            object cnt = ExecSQLScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' AND TABLE_NAME='" + SqlLiteral(tab) + "'");
            // COUNT(*) comes back as an int, and the null check covers a missing result. The match
            // is on TABLE_NAME alone, so a table with that name in any schema counts.
            return cnt != null && ((int)cnt)!=0;
        }

        /// <summary>
        /// Drops each base table the query returns, one DropTable call per row, while the reader is
        /// still open.
        /// </summary>
        public override void Clear()
        {
            using (DataImport reader = new DataImport(this,DataImport.Modes.Reader,"select TABLE_NAME from INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE'",null))
            {
                while (reader.Read())
                {
                    string table = reader.GetString(0);
                    DropTable(table);
                }
            }
        }
        /// <summary>
        /// Builds "server.database" from the connection string; for example
        /// "Server=srv;Database=db;..." gives "srv.db".
        /// </summary>
        public override string GetShortDbName()
        {
            DataSourceName dsn = new DataSourceName(DSN);
            string server = dsn["server"];
            string db = dsn["database"];

            return server + "." + db;
        }
    }
}

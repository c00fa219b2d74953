/*
 * Base class for a database backend, where a subclass supplies connections, commands, type mapping
 * and table statements. ExecSQL and ExecSQLScalar both go through Run. Run gets a command from
 * GetCommand and executes it, turning exceptions that IsDatabaseException accepts into
 * DatabaseException. It then always hands the command to CloseCommand, which closes its connection
 * and lowers OpenCommandCount. The name helpers build bracketed SQL names for subclasses.
 */
using System;
using System.Collections;
using System.Data;

namespace ALBELOR.Data
{
    public abstract class Database
    {
        // The statement tail that reads back the identity of an inserted row.
        protected string InsideIdentity;
        // Put before every object name, e.g. "[dbo]." gives "[dbo].[Customer]".
        protected string ObjectPrefix = "";

        public string DSN { get; set; }
        // Commands handed out by GetCommand and not yet closed.
        public int OpenCommandCount { get; protected set; }

        /// <summary>
        /// Run wraps only exceptions accepted here, and by default that is DatabaseException alone;
        /// a subclass widens it to its provider's errors, and anything not accepted leaves Run
        /// unchanged.
        /// </summary>
        protected virtual bool IsDatabaseException(Exception ex)
        {
            return ex is DatabaseException;
        }

        public abstract DateTime GetCurrentDateTime();
        protected abstract IDbConnection NewConnection();
        public abstract IDbCommand GetCommand(string sql, IDbTransaction trans);
        public abstract IDbDataParameter GetParameter(int i, string datatype, bool required);
        public abstract void RenameTable(string oldname, string name);
        public abstract string IdentSQL(string table, string sql);
        public abstract void DropTable(string name);
        public abstract string DbType(Field fld);
        public abstract IList CreateTableProcs(Unit unit);
        public abstract bool TableExists(string tab);
        public abstract void Clear();
        public abstract string GetShortDbName();

        // Each call opens a connection of its own, so a reader and further commands can run side by side.
        public IDbConnection GetConnection()
        {
            IDbConnection conn = NewConnection();
            conn.Open();
            return conn;
        }

        public void ExecSQL(string sql)
        {
            Run(sql, cmd => cmd.ExecuteNonQuery());
        }

        public object ExecSQLScalar(string sql)
        {
            return Run(sql, cmd => cmd.ExecuteScalar());
        }

        /// <summary>
        /// The finally block closes the command's connection whether exec returns or throws, so a
        /// failing statement does not leave its connection open.
        /// </summary>
        private object Run(string sql, Func<IDbCommand, object> exec)
        {
            IDbCommand cmd = GetCommand(sql, null);
            try
            {
                return exec(cmd);
            }
            catch (Exception ex) when (IsDatabaseException(ex))
            {
                // The message is kept and the original exception becomes the inner one.
                throw new DatabaseException(ex.Message, ex);
            }
            finally
            {
                CloseCommand(cmd);
            }
        }

        internal void CloseCommand(IDbCommand cmd)
        {
            // This closes the whole connection, not just the command, and lowers OpenCommandCount
            // by one on each call.
            cmd.Connection.Close();
            OpenCommandCount--;
        }

        protected static string ParamName(int i)
        {
            // ParamName(3) gives "@p3".
            return "@p" + i;
        }

        protected static string SQLName(Field fld)
        {
            // A field named "Price" gives "[Price]".
            return "[" + fld.Name + "]";
        }

        protected string SQLPrefixName(string name)
        {
            return ObjectPrefix + "[" + name + "]";
        }

        protected string SQLPrefixTableName(string table)
        {
            return SQLPrefixName(table);
        }
    }
}

/*
 * Runs one SQL query and reads its rows forward only. The constructor gets a command from the
 * Database and executes it at once. Read and GetString pass straight to the reader. Dispose closes
 * the reader and then the command through Database.CloseCommand.
 */
using System;
using System.Data;

namespace ALBELOR.Data
{
    public class DataImport : IDisposable
    {
        public enum Modes { Reader }

        private readonly Database db;
        private readonly IDbCommand cmd;
        private readonly IDataReader reader;

        public DataImport(Database db, Modes mode, string sql, IDbTransaction trans)
        {
            this.db = db;
            cmd = db.GetCommand(sql, trans);
            reader = cmd.ExecuteReader();
        }

        public bool Read()
        {
            return reader.Read();
        }

        public string GetString(int i)
        {
            return reader.GetString(i);
        }

        public void Dispose()
        {
            reader.Close();
            db.CloseCommand(cmd);
        }
    }
}

// A stand-in for SQL Server, for tests and the example: it speaks as much TDS 7.4 as System.Data.SqlClient
// needs, and hands the SQL, with the T-SQL that ALBELOR.Data sends rewritten, to one SQLite file a database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    public class SqlServer
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("listening on port " + Start(int.Parse(args[0]), args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on 127.0.0.1 at the port (0: any free one) and gives back the port.
        public static int Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new SqlServer(folder).Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        const string DateForm = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
        readonly string folder;
        SqliteConnection db;
        SqliteTransaction tx;

        SqlServer(string folder)
        {
            this.folder = folder;
        }

        void Serve(Stream net)
        {
            try
            {
                while (true)
                {
                    var body = new MemoryStream();
                    var head = new byte[8];
                    do
                    {
                        net.ReadExactly(head);
                        var part = new byte[(head[2] << 8 | head[3]) - 8];
                        net.ReadExactly(part);
                        body.Write(part);
                    } while ((head[1] & 1) == 0);
                    Reply(net, Answer(head[0], body.ToArray()));
                }
            }
            catch (EndOfStreamException)
            {
                db?.Dispose();
            }
        }

        byte[] Answer(int type, byte[] body)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
            {
                // VERSION at 11, ENCRYPTION at 17, which is 2: not supported, so all goes in clear.
                w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                return reply.ToArray();
            }
            if (type == 0x10)
            {
                // Only the database name is read from the login, so user and password are never
                // checked and a missing database is made as a new file, whereas SQL Server rejects
                // bad credentials and fails a login to a database it lacks.
                string name = Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, 68), 2 * BitConverter.ToUInt16(body, 70));
                db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
                db.Open();
                db.CreateFunction("GETDATE", () => DateTime.Now);
                db.CreateFunction("object_id", (string n) => Scalar("select rowid from sqlite_master where name = $a", n.Trim('[', ']')));
                // OBJECTPROPERTY here knows only IsUserTable and gives null for any other
                // property, unlike SQL Server.
                db.CreateFunction("OBJECTPROPERTY", (long id, string p) =>
                    p == "IsUserTable" ? Scalar("select count(*) from sqlite_master where type = 'table' and rowid = $a", id) : null);
                Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); Text(t, "SqlServer stand-in", false); t.Write(1); });
                Done(w, 0, 0);
                return reply.ToArray();
            }
            int skip = BitConverter.ToInt32(body, 0);
            try
            {
                if (type == 0x0E)
                    Transaction(w, BitConverter.ToUInt16(body, skip));
                else
                    Batch(w, Rewrite(Encoding.Unicode.GetString(body, skip, body.Length - skip)));
            }
            catch (Exception ex)
            {
                reply.SetLength(0);
                // Every error goes back with number 50000 and severity 16 whatever the cause,
                // where SQL Server reports the real error's number and severity.
                Token(w, 0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); Text(t, ex.Message, true); Text(t, "stand-in", false); Text(t, "", false); t.Write(1); });
                Done(w, 2, 0);
            }
            return reply.ToArray();
        }

        void Transaction(BinaryWriter w, int request)
        {
            bool begin = request == 5;
            if (begin)
                tx = db.BeginTransaction();
            else
            {
                if (request == 7)
                    tx.Commit();
                else
                    tx.Rollback();
                tx = null;
            }
            // The connection's one transaction has the 8-byte descriptor 1: new at begin, old at commit and rollback.
            byte[] id = { 8, 1, 0, 0, 0, 0, 0, 0, 0 }, none = { 0 };
            Token(w, 0xE3, t =>
            {
                t.Write((byte)(begin ? 8 : request + 2));
                t.Write(begin ? id : none);
                t.Write(begin ? none : id);
            });
            Done(w, 0, 0);
        }

        static string Rewrite(string sql)
        {
            // IDENTITY_INSERT statements are removed, so an explicit identity value is always
            // accepted, while SQL Server refuses one unless IDENTITY_INSERT is ON for that table.
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bN(?=')|set\s+IDENTITY_INSERT\s+\S+\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"exec\s+sp_rename\s+'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'",
                m => "alter table [" + m.Groups[1].Value.Replace("''", "'") + "] rename to [" + m.Groups[2].Value.Replace("''", "'") + "]", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bsysobjects\b", "(select rowid as id, name, type from sqlite_master)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b",
                "(select name as TABLE_NAME, 'BASE TABLE' as TABLE_TYPE from sqlite_master where type = 'table' and name not like 'sqlite_%')", RegexOptions.IgnoreCase);
        }

        void Batch(BinaryWriter w, string sql)
        {
            // "if exists (query) statement": the statement runs only when the query gives a row.
            Match cond = Regex.Match(sql, @"^\s*if\s+exists\s*\((.*)\)\s*(\S.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (cond.Success)
            {
                using (SqliteDataReader found = Command(cond.Groups[1].Value).ExecuteReader())
                    sql = found.Read() ? cond.Groups[2].Value : "";
            }
            using SqliteDataReader r = Command(sql).ExecuteReader();
            do
            {
                if (r.FieldCount == 0)
                    continue;
                var rows = new List<object[]>();
                while (r.Read())
                {
                    var row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
                // Each column takes its type from its values: int, datetime or else nvarchar.
                var types = new byte[r.FieldCount][];
                w.Write((byte)0x81);
                w.Write((short)r.FieldCount);
                for (int i = 0; i < types.Length; i++)
                {
                    object first = rows.Select(v => v[i]).FirstOrDefault(v => v is not DBNull);
                    // Decimal, float or varchar columns therefore reach the client as nvarchar
                    // text, and so does a column holding only nulls, where SQL Server sends the
                    // declared column type.
                    types[i] = first is long ? new byte[] { 0x26, 4 }
                        : first is string s && DateTime.TryParseExact(s, DateForm, CultureInfo.InvariantCulture, 0, out _) ? new byte[] { 0x6F, 8 }
                        : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 };
                    w.Write(0);
                    w.Write((short)1);
                    w.Write(types[i]);
                    Text(w, r.GetName(i), false);
                }
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                        Value(w, types[i], row[i]);
                }
                Done(w, 0x11, rows.Count);
            } while (r.NextResult());
            Done(w, 0x10, Math.Max(r.RecordsAffected, 0));
        }

        static void Value(BinaryWriter w, byte[] type, object v)
        {
            if (type[0] == 0xE7)
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((short)(v is DBNull ? -1 : text.Length));
                w.Write(text);
            }
            else if (v is DBNull)
                w.Write((byte)0);
            else if (type[0] == 0x6F)
            {
                DateTime d = DateTime.ParseExact((string)v, DateForm, CultureInfo.InvariantCulture);
                w.Write(type[1]);
                w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((int)(d.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
            }
            else
            {
                // An integer past int's range is an error, not a wrong value.
                w.Write((byte)4);
                w.Write(checked((int)(long)v));
            }
        }

        SqliteCommand Command(string sql)
        {
            return new SqliteCommand(sql, db, tx);
        }

        object Scalar(string sql, object arg)
        {
            SqliteCommand cmd = Command(sql);
            cmd.Parameters.AddWithValue("$a", arg);
            return cmd.ExecuteScalar();
        }

        static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((short)status);
            w.Write((short)0);
            w.Write(count);
        }

        static void Token(BinaryWriter w, int token, Action<BinaryWriter> write)
        {
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            w.Write((byte)token);
            w.Write((short)body.Length);
            w.Write(body.ToArray());
        }

        static void Text(BinaryWriter w, string s, bool wide)
        {
            if (wide)
                w.Write((short)s.Length);
            else
                w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Reply(Stream net, byte[] reply)
        {
            // Packets of at most 4096 bytes, the header's 8 included; status 1 marks the last.
            for (int at = 0, id = 1; at < reply.Length; at += 4088, id++)
            {
                int n = Math.Min(4088, reply.Length - at);
                net.Write(new byte[] { 4, (byte)(at + n == reply.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                net.Write(reply, at, n);
            }
        }
    }
}

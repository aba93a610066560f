// Stand-in for Microsoft SQL Server, which cannot be had here. It listens on 127.0.0.1, speaks enough of the
// TDS protocol (MS-TDS) for System.Data.SqlClient, accepts any login without TLS, and runs each statement on
// SQLite, one database file per Initial Catalog, after turning the T-SQL that the back end sends into SQLite's.
// Usage: mono SqlServer.exe PORT FOLDER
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
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Binds the loopback address only, so unlike SQL Server no other machine can connect, and port
    /// 0 gives a free port, which Start returns.
    /// </summary>
    public class Server
    {
        // SQL Server's catalog, as views over SQLite's, made on each connection
        const string Catalog = @"
CREATE TEMP VIEW C AS SELECT m.name AS T, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION,
 replace(trim(lower(replace(replace(substr(p.type, 1, instr(p.type || '(', '(') - 1), '[', ''), ']', ''))), 'integer', 'int') AS TYPE,
 CAST(substr(p.type, instr(p.type, '(') + 1) AS INT) AS N, 1 - p.""notnull"" AS NULLABLE, p.pk AND m.sql LIKE '%AUTOINCREMENT%' AS IDENT
 FROM main.sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite%';
CREATE TEMP VIEW INFORMATION_SCHEMA_COLUMNS AS SELECT T COLLATE NOCASE AS TABLE_NAME, COLUMN_NAME COLLATE NOCASE AS COLUMN_NAME,
 ORDINAL_POSITION, TYPE AS DATA_TYPE, CASE WHEN TYPE LIKE '%char' THEN N WHEN TYPE LIKE '%text' THEN 2147483647 END AS CHARACTER_MAXIMUM_LENGTH,
 CASE NULLABLE WHEN 1 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE FROM C;
CREATE TEMP VIEW sp_columns AS SELECT T COLLATE NOCASE AS TABLE_NAME, COLUMN_NAME, TYPE || CASE WHEN IDENT THEN ' identity' ELSE '' END AS TYPE_NAME,
 CASE WHEN TYPE LIKE 'n%char' THEN 2 * N WHEN TYPE LIKE '%char' THEN N WHEN TYPE LIKE '%text' THEN 2147483647
 WHEN TYPE IN ('bigint', 'float', 'datetime', 'money') THEN 8 WHEN TYPE IN ('bit', 'tinyint') THEN 1 WHEN TYPE = 'smallint' THEN 2 ELSE 4 END AS LENGTH,
 NULLABLE FROM C;
CREATE TEMP VIEW INFORMATION_SCHEMA_TABLES AS SELECT name COLLATE NOCASE AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE
 FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
CREATE TEMP VIEW sp_tables AS SELECT TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM INFORMATION_SCHEMA_TABLES;";

        readonly TcpListener Listener;
        readonly string Folder;

        public Server(int port, string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            Listener = new TcpListener(IPAddress.Loopback, port);
        }

        static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0] + ", databases in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // starts listening and returns the port
        public int Start()
        {
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)Listener.LocalEndpoint).Port;
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                NetworkStream stream = client.GetStream();
                int type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    if (type == 0x12)   // PRELOGIN: encryption not supported
                    {
                        w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
                    }
                    else if (type == 0x10)   // LOGIN7
                    {
                        // LOGIN7 is read only for its database name: user name and password are
                        // ignored, and a catalog with no file gets a new empty database, where SQL
                        // Server would refuse a wrong password or an unknown database.
                        string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                        db = new SqliteConnection("Data Source=" + Path.Combine(Folder, (database == "" ? "master" : database) + ".db"));
                        db.Open();
                        new SqliteCommand(Catalog, db).ExecuteNonQuery();
                        w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });   // ENVCHANGE collation
                        w.Write((byte)0xAD);   // LOGINACK
                        w.Write((ushort)28);
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4, 9 });
                        w.Write("SqlServer".ToCharArray());
                        w.Write(new byte[] { 10, 0, 0, 0 });
                        Done(w, 0, 0, 0);
                    }
                    else
                    {
                        try
                        {
                            Run(db, message, type, w);
                        }
                        catch (Exception e)
                        {
                            reply.SetLength(0);
                            string text = e.Message;
                            // Every failure goes out as error number 50000, class 16, with the
                            // exception's own message, so the client still gets a SqlException but
                            // never SQL Server's error numbers or texts.
                            w.Write((byte)0xAA);   // ERROR, class 16
                            w.Write((ushort)(14 + 2 * text.Length));
                            w.Write(50000);
                            w.Write(new byte[] { 1, 16 });
                            w.Write((ushort)text.Length);
                            w.Write(text.ToCharArray());
                            w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                            Done(w, 2, 0, 0);
                        }
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db?.Dispose();
                client.Close();
            }
        }

        // SQL_BATCH (1), or RPC (3) of sp_executesql
        static void Run(SqliteConnection db, byte[] message, int type, BinaryWriter w)
        {
            int pos = BitConverter.ToInt32(message, 0);   // past ALL_HEADERS
            string sql;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            if (type == 1)
            {
                sql = Encoding.Unicode.GetString(message, pos, message.Length - pos);
            }
            else if (type == 3 && BitConverter.ToUInt32(message, pos) == 0x000AFFFF)
            {
                pos += 6;
                List<object> values = new List<object>();
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, 2 * message[pos]);
                    pos += 2 + 2 * message[pos];
                    values.Add(ReadValue(message, ref pos));
                    if (values.Count > 2)
                    {
                        parameters.Add(new SqliteParameter(name, values.Last()));
                    }
                }
                sql = (string)values[0];
            }
            else
            {
                // Only batches and sp_executesql calls are run; any other request, such as a
                // transaction-manager request, is answered with an error, whereas SQL Server
                // accepts it.
                throw new NotSupportedException("Request type " + type + " is not supported");
            }
            using (SqliteCommand command = new SqliteCommand(Translate(sql), db))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            Results(reader, w);
                        }
                    } while (reader.NextResult());
                    Done(w, 0x10, 0, Math.Max(0, reader.RecordsAffected));
                }
            }
        }

        static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            int length;
            if (type == 0x26 || type == 0x6D || type == 0x68)   // INTN, FLTN, BITN
            {
                length = m[p + 1];
                p += 2 + length;
                if (length == 0)
                    return DBNull.Value;
                if (type == 0x6D)
                    return length == 4 ? BitConverter.ToSingle(m, p - 4) : BitConverter.ToDouble(m, p - 8);
                return length == 1 ? m[p - 1] : length == 2 ? BitConverter.ToInt16(m, p - 2) : length == 4 ? BitConverter.ToInt32(m, p - 4) : (object)BitConverter.ToInt64(m, p - 8);
            }
            if (type != 0xE7)
            {
                // Only int, float, bit and nvarchar parameters are read; any other type fails the
                // whole request, where SQL Server takes all its types.
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
            }
            bool plp = BitConverter.ToUInt16(m, p) == 0xFFFF;   // NVARCHAR, then its collation
            p += 7;
            if (!plp)
            {
                length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF)
                    return DBNull.Value;
                p += length;
                return Encoding.Unicode.GetString(m, p - length, length);
            }
            p += 8;
            if (BitConverter.ToInt64(m, p - 8) == -1)
                return DBNull.Value;
            MemoryStream chunks = new MemoryStream();
            while ((length = BitConverter.ToInt32(m, p)) > 0)
            {
                chunks.Write(m, p + 4, length);
                p += 4 + length;
            }
            p += 4;
            return Encoding.Unicode.GetString(chunks.ToArray());
        }

        // T-SQL as the back end sends it, turned into SQLite's
        public static string Translate(string sql)
        {
            RegexOptions i = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.|\b(TEXTIMAGE_)?ON\s+\[PRIMARY\]|\bWITH\s*\([^)]*\)|\b(NON)?CLUSTERED\b", "", i);
            string identity = Regex.Replace(sql, @"\[?\bint\]?\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", i);
            if (identity != sql)
            {
                // Once a table has an identity column, a PRIMARY KEY with a column list becomes
                // UNIQUE, unlike SQL Server, where the key may be on other columns.
                sql = Regex.Replace(identity, @"PRIMARY\s+KEY(?=\s*\()", "UNIQUE", i);   // one primary key only: the identity
            }
            sql = Regex.Replace(sql, @"@@IDENTITY", "last_insert_rowid()", i);
            sql = Regex.Replace(sql, @"\bIDENT_INCR\s*\(\s*(\w+)\s*\)", "(SELECT 1 FROM main.sqlite_master WHERE name = $1 COLLATE NOCASE AND sql LIKE '%AUTOINCREMENT%')", i);
            sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.(\w+)", "INFORMATION_SCHEMA_$1", i);
            sql = Regex.Replace(sql, @"^\s*exec\s+(sp_tables|sp_columns)\b\s*(\S*)\s*$", m => "SELECT * FROM " + m.Groups[1].Value + (m.Groups[2].Value == "" ? "" : " WHERE TABLE_NAME = " + m.Groups[2].Value), i);
            // statements that follow one another without ';'
            sql = Regex.Replace(sql, @"(\bVALUES\s*\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))\s*(?=SELECT\b)", "$1;", i);
            // one column a statement
            Match alter = Regex.Match(sql, @"^\s*(ALTER\s+TABLE\s+\S+\s+ADD\s)(.*)$", i | RegexOptions.Singleline);
            if (alter.Success)
            {
                sql = string.Join(";", Regex.Split(alter.Groups[2].Value, @",(?![^(]*\))").Select(column => alter.Groups[1].Value + column));
            }
            // a column's new type: renamed, added anew, copied and dropped, as SQLite cannot change a type; (MAX) is length -1
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "(-1)", i);
            // SQLite adds the new column last, so after ALTER COLUMN its ORDINAL_POSITION differs
            // from the one SQL Server would keep.
            sql = Regex.Replace(sql, @"^\s*ALTER\s+TABLE\s+(\S+)\s+ALTER\s+COLUMN\s+\[?(\w+)\]?\s+(.*)$", "ALTER TABLE $1 RENAME COLUMN [$2] TO [${2}_old]; ALTER TABLE $1 ADD [$2] $3; UPDATE $1 SET [$2] = [${2}_old]; ALTER TABLE $1 DROP COLUMN [${2}_old]", i | RegexOptions.Singleline);
            return sql;
        }

        // a result set: integers as int (bigint where one does not fit), reals as float, the rest as nvarchar(max)
        static void Results(SqliteDataReader reader, BinaryWriter w)
        {
            int count = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[count];
                for (int c = 0; c < count; c++)
                {
                    try
                    {
                        row[c] = reader.GetValue(c);
                    }
                    catch (FormatException)   // a date that Mono.Data.Sqlite does not parse: as it is stored
                    {
                        row[c] = reader.GetString(c);
                    }
                }
                rows.Add(row);
            }
            int[] kinds = new int[count];
            w.Write((byte)0x81);   // COLMETADATA
            w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                foreach (object value in rows.Select(row => row[c]).Where(value => !(value is DBNull)))
                {
                    // Column types come from the values, not from the declared types: bit values
                    // arrive as int and datetime values as nvarchar text, and a column with no
                    // rows or only NULLs is reported as int, where SQL Server reports the declared
                    // type.
                    int kind = value is bool || value is byte || value is short || value is int ? 0
                        : value is long ? ((long)value == (int)(long)value ? 0 : 1)
                        : value is double || value is float || value is decimal ? 2 : 3;
                    kinds[c] = Math.Max(kinds[c], kind);
                }
                w.Write(0);
                w.Write((ushort)1);   // nullable
                w.Write(kinds[c] == 0 ? new byte[] { 0x26, 4 } : kinds[c] == 1 ? new byte[] { 0x26, 8 } : kinds[c] == 2 ? new byte[] { 0x6D, 8 }
                    : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                w.Write((byte)reader.GetName(c).Length);
                w.Write(reader.GetName(c).ToCharArray());
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);   // ROW
                for (int c = 0; c < count; c++)
                {
                    if (kinds[c] == 3)
                    {
                        byte[] text = row[c] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                        w.Write(text == null ? -1L : text.Length);
                        if (text != null && text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        if (text != null)
                            w.Write(0);
                    }
                    else if (row[c] is DBNull)
                        w.Write((byte)0);
                    else if (kinds[c] == 0)
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(row[c]));
                    }
                    else
                    {
                        w.Write((byte)8);
                        if (kinds[c] == 1)
                            w.Write(Convert.ToInt64(row[c]));
                        else
                            w.Write(Convert.ToDouble(row[c]));
                    }
                }
            }
            Done(w, 0x11, 0xC1, rows.Count);
        }

        static void Done(BinaryWriter w, int status, int command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(rows);
        }

        // one message, from packets until the one marked last
        static byte[] Read(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!Fill(stream, header))
                {
                    type = 0;
                    return null;
                }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body))
                {
                    type = 0;
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                if ((n = stream.Read(buffer, done, buffer.Length - done)) == 0)
                    return false;
            }
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(data.Length - offset, 4088);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;   // tabular result
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }
    }
}

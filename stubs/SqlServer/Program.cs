// Stand-in for SQL Server, not the real server: it speaks the part of TDS that System.Data.SqlClient
// needs, on 127.0.0.1 only, and keeps each database as a SQLite file <dataFolder>/<database>.db.
// SQLite does the SQL work; the few T-SQL forms this project sends are turned into SQLite's dialect.
// Start: dotnet run --project stubs/SqlServer -- <port> <dataFolder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // VERSION at offset 11 (6 bytes), ENCRYPTION at offset 17 (1 byte): 0x02, not supported, so no TLS
        static readonly byte[] PreloginReply = { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 };
        const RegexOptions Ic = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        readonly TcpListener listener;
        readonly string dataFolder;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public TdsServer(int port, string dataFolder)
        {
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (true)
                    {
                        byte type;
                        var data = ReadMessage(stream, out type);
                        if (type == 0x12)
                            Send(stream, PreloginReply);
                        else if (type == 0x10)
                        {
                            // The user name and password in the login are never read, so any
                            // credentials log in, unlike SQL Server, which rejects a wrong login.
                            string name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                            // A database that does not exist yet is created as a new empty SQLite
                            // file, unlike SQL Server, which fails a login to an unknown database.
                            db = new SqliteConnection("Data Source=" + Path.Combine(dataFolder, name + ".db") + ";Pooling=False");
                            db.Open();
                            Send(stream, LoginReply());
                        }
                        else if (type == 0x01)
                        {
                            int skip = BitConverter.ToInt32(data, 0);
                            Send(stream, Run(db, Encoding.Unicode.GetString(data, skip, data.Length - skip), new List<KeyValuePair<string, object>>()));
                        }
                        else if (type == 0x03)
                            Send(stream, Rpc(db, data));
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                if (db != null)
                    db.Dispose();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(4088, data.Length - offset);
                var header = new byte[] { 0x04, (byte)(offset + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 };
                stream.Write(header);
                stream.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
        }

        static byte[] LoginReply()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 });
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0, 0 });
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            Done(w, 0, 0, 0);
            return ms.ToArray();
        }

        static void Done(BinaryWriter w, int status, int command, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        // sp_executesql: @stmt, @params (the declarations, not needed by SQLite), then the parameters
        static byte[] Rpc(SqliteConnection db, byte[] data)
        {
            // The procedure id is skipped unread, so every RPC is run as sp_executesql, unlike SQL
            // Server, which runs the procedure named or numbered in the request.
            int p = BitConverter.ToInt32(data, 0) + 6;
            var values = new List<KeyValuePair<string, object>>();
            while (p < data.Length)
            {
                string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                p += 1 + data[p] * 2 + 1;
                byte type = data[p++];
                object value;
                if (type == 0x26)
                {
                    int length = data[p + 1];
                    value = length == 0 ? null : length == 4 ? BitConverter.ToInt32(data, p + 2) : (object)BitConverter.ToInt64(data, p + 2);
                    p += 2 + length;
                }
                else if (type == 0xE7 || type == 0x63)
                {
                    bool nvarchar = type == 0xE7;
                    p += nvarchar ? 7 : 9;
                    int length = nvarchar ? BitConverter.ToUInt16(data, p) : BitConverter.ToInt32(data, p);
                    p += nvarchar ? 2 : 4;
                    bool isNull = nvarchar ? length == 0xFFFF : length < 0;
                    value = isNull ? null : Encoding.Unicode.GetString(data, p, length);
                    p += isNull ? 0 : length;
                }
                else
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
                values.Add(new KeyValuePair<string, object>(name, value));
            }
            return Run(db, (string)values[0].Value, values.Skip(2).ToList());
        }

        static byte[] Run(SqliteConnection db, string sql, List<KeyValuePair<string, object>> values)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            try
            {
                foreach (string statement in Translate(db, sql))
                {
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = statement;
                        foreach (var value in values)
                            cmd.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                                WriteRows(w, reader);
                            else if (Regex.IsMatch(statement, @"^\s*(insert|update|delete)\b", Ic))
                                Done(w, 0x11, 0xC3, reader.RecordsAffected);
                            else
                                Done(w, 0x01, 0, 0);
                        }
                    }
                }
                Done(w, 0, 0, 0);
            }
            catch (Exception ex)
            {
                var message = Encoding.Unicode.GetBytes(ex.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + message.Length));
                w.Write(ex is SqliteException ? ((SqliteException)ex).SqliteErrorCode : 0);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)(message.Length / 2));
                w.Write(message);
                w.Write((ushort)0);
                // The error number is the SQLite code or 0, and the line is always 1, unlike SQL
                // Server's own message numbers and true line.
                w.Write(1);
                Done(w, 0x02, 0, 0);
            }
            return ms.ToArray();
        }

        static void WriteRows(BinaryWriter w, SqliteDataReader reader)
        {
            var declared = new string[reader.FieldCount];
            for (int i = 0; i < declared.Length; i++)
                try { declared[i] = reader.GetDataTypeName(i); } catch (InvalidOperationException) { declared[i] = ""; }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // 0: nvarchar(max), else the byte size of an int column
            var sizes = new int[declared.Length];
            w.Write((byte)0x81);
            w.Write((ushort)sizes.Length);
            for (int i = 0; i < sizes.Length; i++)
            {
                // Only columns holding whole numbers become int or bigint. All other values, reals
                // and blobs included, are sent as nvarchar(max) text, unlike SQL Server, which
                // keeps each column's declared type.
                if (rows.All(r => r[i] is long || r[i] is DBNull) && (rows.Any(r => r[i] is long) || declared[i].ToUpper().Contains("INT")))
                    sizes[i] = rows.Any(r => r[i] is long && (long)r[i] != (int)(long)r[i]) ? 8 : 4;
                w.Write(0);
                w.Write((ushort)1);
                if (sizes[i] > 0)
                    w.Write(new byte[] { 0x26, (byte)sizes[i] });
                else
                {
                    w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(Collation);
                }
                var name = Encoding.Unicode.GetBytes(reader.GetName(i));
                w.Write((byte)(name.Length / 2));
                w.Write(name);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < sizes.Length; i++)
                {
                    if (sizes[i] > 0)
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : sizes[i]));
                        if (sizes[i] == 4 && row[i] is long)
                            w.Write((int)(long)row[i]);
                        else if (row[i] is long)
                            w.Write((long)row[i]);
                    }
                    else if (row[i] is DBNull)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        w.Write((long)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                }
            }
            Done(w, 0x11, 0xC1, rows.Count);
        }

        // T-SQL to SQLite, for the forms this project sends; string literals are set aside meanwhile
        static List<string> Translate(SqliteConnection db, string sql)
        {
            var m = Regex.Match(sql, @"if\s+not\s+exists\s*\(\s*select\s+\*\s+from\s+tempdb\.\.sysobjects\s+where\s+id\s*=\s*object_id\('tempdb\.\.(#\w+)'\)\s*\)\s*begin(.*?)\bend\b", Ic);
            if (m.Success)
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "select count(*) from sqlite_temp_master where name = @name";
                    cmd.Parameters.AddWithValue("@name", m.Groups[1].Value);
                    sql = sql.Remove(m.Index, m.Length).Insert(m.Index, (long)cmd.ExecuteScalar() == 0 ? m.Groups[2].Value : "");
                }
            }
            var literals = new List<string>();
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|--[^\n]*", x =>
            {
                if (x.Value[0] != '\'')
                    return "";
                literals.Add(x.Value);
                return "\u0001" + (literals.Count - 1) + "\u0001";
            });
            sql = Regex.Replace(sql, @"\bdbo\.|\(\s*max\s*\)", "", Ic);
            sql = Regex.Replace(sql, @"\bcreate\s+table\s+#", "create temp table #", Ic);
            sql = Regex.Replace(sql, @"#(\w+)", "\"#$1\"");
            sql = Regex.Replace(sql, @"\bconvert\s*\(\s*(\w+)\s*,\s*([^()]+?)\)", "cast($2 as $1)", Ic);
            sql = Regex.Replace(sql, @"\bcharindex\s*\(([^,()]+),([^,()]+)\)", "instr(lower($2), lower($1))", Ic);
            // Every plus sign outside a string literal becomes SQLite's concatenation, so numeric
            // addition turns into joining text, unlike T-SQL.
            sql = sql.Replace("+", "||");
            // MERGE: update the matched row; insert only when that update changed none
            sql = Regex.Replace(sql, @"\bmerge\s+(\S+)\s+as\s+(\w+)\s+using\s*\((.*?)\)\s*as\s+(\w+)\s+on\s+(.*?)\s+when\s+matched\s+then\s+update\s+set\s+(.*?)\s+when\s+not\s+matched\s+by\s+target\s+then\s+insert\s*(\(.*?\))\s*values\s*\((.*?)\)\s*;",
                "update $1 as $2 set $6 from ($3) as $4 where $5;\ninsert into $1 $7 select $8 where changes() = 0;", Ic);
            var statements = new List<string>();
            string current = "";
            foreach (string piece in Regex.Split(sql, @";|\n(?=\s*(?:create|insert|select|update|delete|drop)\b)", RegexOptions.IgnoreCase))
            {
                current += "\n" + piece;
                if (current.Count(c => c == '(') != current.Count(c => c == ')'))
                    continue;
                if (current.Trim().Length > 0)
                    statements.Add(Regex.Replace(current, "\u0001(\\d+)\u0001", x => literals[int.Parse(x.Groups[1].Value)]));
                current = "";
            }
            return statements;
        }
    }
}

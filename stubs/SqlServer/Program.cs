// A stand-in for SQL Server that keeps its data in SQLite. It listens on 127.0.0.1 and speaks only
// the part of TDS that System.Data.SqlClient uses for src/Program.cs: PRELOGIN, LOGIN7 (any login is
// taken), sp_executesql requests with VarChar, Int, BigInt and DateTime parameters, and transactions.
// Usage: SqlServer [port, default 1433] [SQLite file, default ReleaseDb.sqlite]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Data.SqlTypes;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            // Unpooled, so that closing a client's connection rolls back its open transaction.
            string connStr = "Data Source=" + (args.Length > 1 ? args[1] : "ReleaseDb.sqlite") + ";Pooling=False";
            using (var db = new SqliteConnection(connStr))
            {
                db.Open();
                var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table'";
                if ((long)cmd.ExecuteScalar() == 0)
                {
                    // SQLite numbers rows only in an INTEGER PRIMARY KEY.
                    cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))
                        .Replace("INT IDENTITY(1,1) PRIMARY KEY", "INTEGER PRIMARY KEY");
                    cmd.ExecuteNonQuery();
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, connStr)).Start();
            }
        }

        // Each client connection gets its own SQLite connection, so last_insert_rowid() is its own.
        static void Serve(TcpClient client, string connStr)
        {
            using (client)
            using (var db = new SqliteConnection(connStr))
            {
                db.Open();
                Stream net = client.GetStream();
                try
                {
                    byte type;
                    byte[] msg;
                    while ((msg = ReadMessage(net, out type)) != null)
                    {
                        if (type == 0x12) Send(net, PreloginReply());
                        else if (type == 0x10) Send(net, LoginReply());
                        else if (type == 0x03) Send(net, Rpc(db, msg));
                        else if (type == 0x0E) Send(net, TransactionReply(db, msg));
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        // Joins the packets of one message up to the end-of-message bit; null when the client closes.
        static byte[] ReadMessage(Stream net, out byte type)
        {
            var msg = new MemoryStream();
            byte[] head = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(net, head)) return null;
                type = head[0];
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                if (!ReadFully(net, body)) return null;
                msg.Write(body, 0, body.Length);
            } while ((head[1] & 0x01) == 0);
            return msg.ToArray();
        }

        static bool ReadFully(Stream net, byte[] buf)
        {
            for (int got = 0, n; got < buf.Length; got += n)
            {
                if ((n = net.Read(buf, got, buf.Length - got)) == 0) return false;
            }
            return true;
        }

        // Sends a reply (packet type 0x04), split into packets of at most 4096 bytes.
        static void Send(Stream net, byte[] data)
        {
            byte packetId = 1;
            int pos = 0;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - pos);
                bool last = pos + n == data.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 }, 0, 8);
                net.Write(data, pos, n);
                pos += n;
            } while (pos < data.Length);
            net.Flush();
        }

        // VERSION, and ENCRYPTION = 0x02: encryption not supported, so the client stays in plain TCP.
        static byte[] PreloginReply()
        {
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        static byte[] LoginReply()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // ENVCHANGE type 7, SQL collation: LCID 0x0409, sort 52, code page 1252
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            byte[] prog = Encoding.Unicode.GetBytes("SqlServerStandIn");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + prog.Length + 4));
            w.Write(new byte[] { 1, 0x74, 0, 0, 0x04, (byte)(prog.Length / 2) });
            w.Write(prog);
            w.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(w, 0xFD, 0, 0);
            return ms.ToArray();
        }

        // A transaction manager request, after ALL_HEADERS: begin (5), commit (7) or rollback (8),
        // run on SQLite. A client that goes away in a transaction has it rolled back with its connection.
        static byte[] TransactionReply(SqliteConnection db, byte[] msg)
        {
            ushort request = BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0));
            var cmd = db.CreateCommand();
            cmd.CommandText = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
            cmd.ExecuteNonQuery();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // ENVCHANGE 8 (begun) carries the new transaction descriptor, 9 (committed) and
            // 10 (rolled back) the old one.
            byte[] descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
            w.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10) });
            if (request != 5) w.Write((byte)0);
            w.Write(descriptor);
            if (request == 5) w.Write((byte)0);
            WriteDone(w, 0xFD, 0, 0);
            return ms.ToArray();
        }

        // An sp_executesql request: the statement, its declarations, then the named parameters.
        static byte[] Rpc(SqliteConnection db, byte[] msg)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
            r.ReadBytes(2 + 2 + 2);                // 0xFFFF, procedure id 10 (sp_executesql), option flags
            string sql = null;
            var cmd = db.CreateCommand();
            for (int i = 0; r.BaseStream.Position < msg.Length; i++)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte(); // status
                object value = ReadValue(r);
                if (i == 0) sql = (string)value;
                else if (i > 1) cmd.Parameters.AddWithValue(name, value);
            }

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            try
            {
                foreach (string statement in sql.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    bool identity = statement.Contains("@@IDENTITY");
                    cmd.CommandText = statement.Replace("@@IDENTITY", "last_insert_rowid()");
                    using (SqliteDataReader dr = cmd.ExecuteReader())
                    {
                        long count = dr.RecordsAffected;
                        if (dr.FieldCount > 0)
                        {
                            count = WriteResult(w, dr, identity);
                        }
                        WriteDone(w, 0xFF, 0x0010, count);
                    }
                }
                WriteDone(w, 0xFE, 0, 0);
            }
            catch (SqliteException e)
            {
                WriteError(w, e.Message);
                WriteDone(w, 0xFE, 0x0002, 0);
            }
            return ms.ToArray();
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xA7) // NVARCHAR, BIGVARCHAR: max length, collation, length, text
            {
                r.ReadBytes(2 + 5);
                ushort len = r.ReadUInt16();
                if (len == 0xFFFF) return DBNull.Value;
                byte[] text = r.ReadBytes(len);
                return type == 0xE7 ? Encoding.Unicode.GetString(text) : Encoding.GetEncoding(1252).GetString(text);
            }
            r.ReadByte(); // INTN 0x26, DATETIMN 0x6F: max length, length, value
            byte n = r.ReadByte();
            if (n == 0) return DBNull.Value;
            if (type == 0x6F) return new SqlDateTime(r.ReadInt32(), r.ReadInt32()).Value;
            return n == 8 ? r.ReadInt64() : (object)r.ReadInt32();
        }

        // `@@IDENTITY` goes back as NUMERIC(38,0), every other column as a nullable INTN(4).
        static long WriteResult(BinaryWriter w, SqliteDataReader dr, bool identity)
        {
            w.Write((byte)0x81);
            w.Write((ushort)dr.FieldCount);
            for (int c = 0; c < dr.FieldCount; c++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(identity ? new byte[] { 0x6C, 17, 38, 0 } : new byte[] { 0x26, 4 });
                WriteBVarChar(w, dr.GetName(c));
            }
            long rows = 0;
            for (; dr.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < dr.FieldCount; c++)
                {
                    if (identity)
                    {
                        w.Write(new byte[] { 17, 1 });
                        w.Write(dr.GetInt64(c));
                        w.Write(0L);
                    }
                    else
                    {
                        w.Write((byte)4);
                        w.Write(dr.GetInt32(c));
                    }
                }
            }
            return rows;
        }

        static void WriteError(BinaryWriter w, string message)
        {
            var ms = new MemoryStream();
            var e = new BinaryWriter(ms);
            e.Write(50000);
            e.Write(new byte[] { 1, 16 }); // state, class
            e.Write((ushort)message.Length);
            e.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(e, "SqlServerStandIn");
            WriteBVarChar(e, "");
            e.Write(1); // line number
            w.Write((byte)0xAA);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}

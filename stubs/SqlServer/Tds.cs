/*
 * Serve reads each complete TDS message, possibly spread over several packets, and dispatches on
 * its packet type. It builds the whole reply in memory and sends it split into 4096-byte packets,
 * then repeats until the client closes. Each connection gets its own Session and handles one
 * request at a time. Because of that, an attention message is read only after the batch it would
 * cancel has finished. It then gets just its acknowledging DONE, whereas SQL Server interrupts the
 * running batch.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServer
{
    /// <summary>
    /// One client connection in TDS 7.4: PRELOGIN without encryption, LOGIN7, SQL batches, RPC
    /// (sp_executesql, stored procedures, sp_procedure_params_100_managed) and transaction manager
    /// requests.
    /// </summary>
    public sealed class Tds
    {
        const int PacketSize = 4096;
        // Korean_Wansung_CI_AS: VARCHAR bytes are in code page 949.
        static readonly byte[] Collation = { 0x12, 0x04, 0x10, 0x00, 0x00 };
        static readonly Encoding Varchar = Encoding.GetEncoding(949);

        readonly NetworkStream stream;
        readonly Session session;
        long transactions;

        public Tds(TcpClient client, string database)
        {
            stream = client.GetStream();
            session = new Session(database);
        }

        public void Serve()
        {
            try
            {
                while (true)
                {
                    var (type, message) = Receive();
                    if (message == null) break;
                    var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: Login(w); break;
                        case 0x01: Batch(w, message); break;
                        case 0x03: Rpc(w, message); break;
                        case 0x0E: TransactionRequest(w, message); break;
                        case 0x06: Done(w, 0xFD, 0x20, 0); break;
                        default: throw new InvalidDataException("TDS packet type " + type);
                    }
                    Send(((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException) { }
            finally
            {
                session.Dispose();
                stream.Dispose();
            }
        }

        // ---- packets

        (byte, byte[]) Receive()
        {
            var message = new MemoryStream();
            byte type = 0;
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header)) return (0, null);
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body)) return (0, null);
                message.Write(body);
                if ((header[1] & 0x01) != 0) return (type, message.ToArray());
            }
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        void Send(byte[] message)
        {
            byte id = 1;
            for (int at = 0; at == 0 || at < message.Length; id++)
            {
                int n = Math.Min(PacketSize - 8, message.Length - at);
                bool last = at + n >= message.Length;
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // The SPID bytes of the header stay zero here, whereas SQL Server puts the
                // session's SPID in every response packet.
                packet[6] = id;
                Array.Copy(message, at, packet, 8, n);
                stream.Write(packet);
                at += Math.Max(n, 1);
            }
        }

        // ---- login

        static void PreLogin(BinaryWriter w)
        {
            // VERSION 11.0, ENCRYPTION 2 (not supported), INSTOPT, THREADID, MARS off.
            byte[][] options = { new byte[] { 11, 0, 0x0C, 0x38, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)0); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o);
        }

        static void Login(BinaryWriter w)
        {
            // Any login is accepted: one database answers for every catalog name.
            EnvChange(w, 1, "SDB", "master");
            w.Write((byte)0xE3); w.Write((ushort)(3 + Collation.Length)); w.Write((byte)7); w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
            EnvChange(w, 2, "us_english", "");
            var name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            w.Write((byte)1); w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2)); w.Write(name);
            w.Write(new byte[] { 11, 0, 0x0C, 0x38 });
            // The packet size is fixed at 4096 whatever size LOGIN7 asked for, whereas SQL Server
            // adopts the client's requested size.
            EnvChange(w, 4, PacketSize.ToString(), PacketSize.ToString());
            Done(w, 0xFD, 0, 0);
        }

        static void EnvChange(BinaryWriter w, byte type, string now, string before)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * now.Length + 2 * before.Length)); w.Write(type);
            w.Write((byte)now.Length); w.Write(Encoding.Unicode.GetBytes(now));
            w.Write((byte)before.Length); w.Write(Encoding.Unicode.GetBytes(before));
        }

        // ---- requests

        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void Batch(BinaryWriter w, byte[] message)
        {
            int at = SkipHeaders(message);
            string sql = Encoding.Unicode.GetString(message, at, message.Length - at);
            var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            Results(w, session.RunBatch(sql, scope), 0xFD);
        }

        void TransactionRequest(BinaryWriter w, byte[] message)
        {
            int at = SkipHeaders(message);
            int request = BitConverter.ToUInt16(message, at);
            var descriptor = BitConverter.GetBytes(transactions);
            // Only begin, commit and rollback are acted on, and other requests such as a save
            // point get a bare DONE, whereas SQL Server carries them out. The isolation level and
            // transaction name sent with a begin are ignored here.
            if (request == 5)
            {
                session.Begin();
                descriptor = BitConverter.GetBytes(++transactions);
                w.Write((byte)0xE3); w.Write((ushort)11); w.Write((byte)8); w.Write((byte)8); w.Write(descriptor); w.Write((byte)0);
            }
            else if (request == 7 || request == 8)
            {
                bool had = session.Transaction != null;
                session.End(request == 7);
                if (had) { w.Write((byte)0xE3); w.Write((ushort)11); w.Write((byte)(request == 7 ? 9 : 10)); w.Write((byte)0); w.Write((byte)8); w.Write(descriptor); }
            }
            Done(w, 0xFD, 0, 0);
        }

        void Rpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = SkipHeaders(message);
            int length = r.ReadUInt16();
            // Of the well-known procedure ids only 10 is mapped, whereas SQL Server also accepts
            // the others such as sp_prepare and sp_execute. Here those reach RunProcedure under
            // the name "?".
            string procedure = length == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(2 * length));
            // The RPC option flags, such as recompile or no-metadata, are skipped unread, whereas
            // SQL Server honours them.
            r.ReadUInt16();
            var args = new List<(string Name, bool Output, Variable Value)>();
            string unsupplied = null;
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                byte status = r.ReadByte();
                var value = ReadValue(r);
                // A parameter sent as DEFAULT (a null value) takes the procedure's default; the
                // statement of sp_executesql has none, so SQL Server refuses it.
                if ((status & 2) == 0) args.Add((name, (status & 1) != 0, value));
                else unsupplied ??= name;
            }

            var outputs = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            List<object> results;
            if (procedure == "sp_executesql")
            {
                var scope = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in args.Skip(2)) scope[a.Name] = a.Value;
                results = unsupplied == null ? session.RunBatch((string)args[0].Value.Value, scope)
                    : new List<object> { new SqlError(8178, "The parameterized query '(" + args[1].Value.Value + ")" + args[0].Value.Value + "' expects the parameter '" + unsupplied + "', which was not supplied.") };
            }
            else if (procedure.EndsWith("sp_procedure_params_100_managed]", StringComparison.OrdinalIgnoreCase))
            {
                results = new List<object> { ProcedureParameters((string)args[0].Value.Value) };
            }
            else
            {
                var named = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in args) named[a.Name] = a.Value;
                results = session.RunProcedure(procedure, named, outputs);
            }

            bool failed = Results(w, results, 0xFF);
            w.Write((byte)0x79); w.Write(0);
            ushort ordinal = 0;
            foreach (var a in args)
            {
                if (a.Output && outputs.TryGetValue(a.Name, out var v))
                {
                    string type = Session.SendType(v.Type);
                    w.Write((byte)0xAC); w.Write(ordinal);
                    w.Write((byte)a.Name.Length); w.Write(Encoding.Unicode.GetBytes(a.Name));
                    w.Write((byte)1); w.Write(0); w.Write((ushort)0);
                    TypeInfo(w, type);
                    WriteValue(w, type, ToClr(type, v.Value));
                }
                ordinal++;
            }
            Done(w, 0xFE, (ushort)(failed ? 0x02 : 0), 0);
        }

        /// <summary>
        /// The row set that SqlCommandBuilder.DeriveParameters reads: the return value first, then
        /// each parameter of the procedure's declaration.
        /// </summary>
        static ResultSet ProcedureParameters(string name)
        {
            var rs = new ResultSet();
            foreach (var (column, type) in new[] { ("PARAMETER_NAME", "NVARCHAR"), ("PARAMETER_TYPE", "SMALLINT"), ("MANAGED_DATA_TYPE", "SMALLINT"), ("CHARACTER_MAXIMUM_LENGTH", "INT"), ("NUMERIC_PRECISION", "SMALLINT"), ("NUMERIC_SCALE", "SMALLINT") })
            {
                rs.Names.Add(column);
                rs.Types.Add(type);
            }
            if (!Catalog.Procedures.TryGetValue(name.Split('.').Last().Trim('[', ']'), out var procedure)) return rs;
            rs.Rows.Add(new object[] { "@RETURN_VALUE", (short)4, (short)8, null, (short)10, (short)0 });
            foreach (var p in procedure.Parameters)
            {
                string type = Session.TypeText(p.DataType);
                string baseType = type.Split('(')[0];
                var sizes = type.Contains('(') ? type.Substring(type.IndexOf('(') + 1).TrimEnd(')').Split(',') : new string[0];
                short managed = baseType switch
                {
                    "BIGINT" => 0, "BIT" => 2, "CHAR" => 3, "DATETIME" => 4, "DECIMAL" => 5, "NUMERIC" => 5, "FLOAT" => 6, "INT" => 8, "MONEY" => 9,
                    "NCHAR" => 10, "NVARCHAR" => 12, "SMALLINT" => 16, "TINYINT" => 20, "VARBINARY" => 21, "VARCHAR" => 22, _ => 12,
                };
                object length = null;
                if (managed == 3 || managed == 10 || managed == 12 || managed == 21 || managed == 22)
                    length = sizes.Length == 0 ? 1 : sizes[0] == "MAX" ? 0 : int.Parse(sizes[0]);
                short precision = (short)(managed == 5 && sizes.Length > 0 ? int.Parse(sizes[0]) : 18);
                short scale = (short)(managed == 5 && sizes.Length > 1 ? int.Parse(sizes[1]) : 0);
                rs.Rows.Add(new object[] { p.VariableName.Value, (short)(p.Modifier == ParameterModifier.Output ? 2 : 1), managed, length, precision, scale });
            }
            return rs;
        }

        /// <summary>Writes result sets, row counts and errors; tells whether an error was among them.</summary>
        static bool Results(BinaryWriter w, List<object> results, byte done)
        {
            bool failed = false;
            for (int i = 0; i < results.Count; i++)
            {
                ushort more = (ushort)(i < results.Count - 1 || done != 0xFD ? 0x01 : 0x00);
                switch (results[i])
                {
                    case ResultSet rs:
                        w.Write((byte)0x81); w.Write((ushort)rs.Names.Count);
                        for (int c = 0; c < rs.Names.Count; c++)
                        {
                            // Every column goes out with user type 0 and the nullable flag set,
                            // whereas SQL Server reports each column's real nullability.
                            w.Write(0); w.Write((ushort)0x0001);
                            TypeInfo(w, rs.Types[c]);
                            w.Write((byte)rs.Names[c].Length); w.Write(Encoding.Unicode.GetBytes(rs.Names[c]));
                        }
                        foreach (var row in rs.Rows)
                        {
                            w.Write((byte)0xD1);
                            for (int c = 0; c < row.Length; c++) WriteValue(w, rs.Types[c], row[c]);
                        }
                        Done(w, done, (ushort)(more | 0x10), rs.Rows.Count);
                        break;
                    case long count:
                        Done(w, done, (ushort)(more | 0x10), count);
                        break;
                    case SqlError e:
                        failed |= e.Severity > 10;
                        var text = Encoding.Unicode.GetBytes(e.Message);
                        var server = Encoding.Unicode.GetBytes("SqlServer");
                        w.Write((byte)(e.Severity > 10 ? 0xAA : 0xAB)); w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
                        w.Write(e.Number); w.Write((byte)e.State); w.Write((byte)e.Severity);
                        w.Write((ushort)e.Message.Length); w.Write(text);
                        // The procedure name is always empty and the line number always 1, whereas
                        // SQL Server reports the procedure and line where the error arose.
                        w.Write((byte)9); w.Write(server); w.Write((byte)0); w.Write(1);
                        Done(w, done, (ushort)(more | (e.Severity > 10 ? 0x02 : 0)), 0);
                        break;
                }
            }
            if (results.Count == 0 && done == 0xFD) Done(w, done, 0, 0);
            return failed;
        }

        static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            // The current-command field always carries the same value, whereas SQL Server sets it
            // to the kind of statement that finished.
            w.Write(token); w.Write(status); w.Write((ushort)0xC1); w.Write(count);
        }

        // ---- values

        static Variable ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        r.ReadByte();
                        int n = r.ReadByte();
                        var b = r.ReadBytes(n);
                        if (n == 0) return new Variable { Type = TypeName(type, n) };
                        object v = type switch
                        {
                            0x26 => n == 1 ? b[0] : n == 2 ? BitConverter.ToInt16(b) : n == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b),
                            0x68 => (long)b[0],
                            0x6D => n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                            0x6E => (n == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0,
                            0x6F => DateTimeValue(b),
                            _ => new Guid(b).ToString().ToUpperInvariant(),
                        };
                        return new Variable { Type = TypeName(type, n), Value = v is double ? v : v is string ? v : System.Convert.ToInt64(v) };
                    }
                case 0x6A: case 0x6C:
                    {
                        r.ReadByte();
                        byte precision = r.ReadByte(), scale = r.ReadByte();
                        int n = r.ReadByte();
                        if (n == 0) return new Variable { Type = "DECIMAL" };
                        bool positive = r.ReadByte() == 1;
                        var magnitude = new BigInteger(r.ReadBytes(n - 1), true);
                        double v = (double)magnitude / Math.Pow(10, scale);
                        return new Variable { Type = "DECIMAL(" + precision + "," + scale + ")", Value = positive ? v : -v };
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int max = r.ReadUInt16();
                        r.ReadBytes(5);
                        var b = max == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r);
                        bool unicode = type == 0xE7 || type == 0xEF;
                        return new Variable { Type = unicode ? "NVARCHAR" : "VARCHAR", Value = b == null ? null : (unicode ? Encoding.Unicode : Varchar).GetString(b) };
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        r.ReadInt32();
                        if (type != 0x22) r.ReadBytes(5);
                        int n = r.ReadInt32();
                        var b = n < 0 ? null : r.ReadBytes(n);
                        if (type == 0x22) return new Variable { Type = "VARBINARY", Value = b };
                        return new Variable { Type = type == 0x63 ? "NVARCHAR" : "VARCHAR", Value = b == null ? null : (type == 0x63 ? Encoding.Unicode : Varchar).GetString(b) };
                    }
                case 0xA5: case 0xAD:
                    {
                        int max = r.ReadUInt16();
                        return new Variable { Type = "VARBINARY", Value = max == 0xFFFF ? ReadPlp(r) : ReadShortBytes(r) };
                    }
                default:
                    throw new InvalidDataException("RPC parameter of TDS type 0x" + type.ToString("X2"));
            }
        }

        static string TypeName(byte type, int n)
        {
            return type switch { 0x26 => n == 8 ? "BIGINT" : "INT", 0x68 => "BIT", 0x6D => "FLOAT", 0x6E => "MONEY", 0x6F => "DATETIME", _ => "NVARCHAR" };
        }

        static string DateTimeValue(byte[] b)
        {
            var days = b.Length == 4 ? BitConverter.ToUInt16(b, 0) : BitConverter.ToInt32(b, 0);
            var time = b.Length == 4 ? BitConverter.ToUInt16(b, 2) * 60.0 * 300 : BitConverter.ToUInt32(b, 4);
            return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(time * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        static byte[] ReadShortBytes(BinaryReader r)
        {
            int n = r.ReadUInt16();
            return n == 0xFFFF ? null : r.ReadBytes(n);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (int n = r.ReadInt32(); n > 0; n = r.ReadInt32()) data.Write(r.ReadBytes(n));
            return data.ToArray();
        }

        /// <summary>The CLR value of a SQLite value for the TDS type; FormatException where it has none.</summary>
        public static object ToClr(string type, object value)
        {
            if (value == null) return null;
            try
            {
                switch (type.Split(',')[0])
                {
                    case "INT": return System.Convert.ToInt32(value is string s ? s.Trim() : value, CultureInfo.InvariantCulture);
                    case "SMALLINT": return System.Convert.ToInt16(value, CultureInfo.InvariantCulture);
                    case "BIGINT": return System.Convert.ToInt64(value is string s2 ? s2.Trim() : value, CultureInfo.InvariantCulture);
                    case "BIT": return System.Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
                    case "FLOAT": return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case "DECIMAL": return System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    case "DATETIME": return value is DateTime ? value : Session.TryParseDate(value.ToString(), out var d) ? d : throw new FormatException();
                    case "VARBINARY": return value is byte[] ? value : Encoding.UTF8.GetBytes(value.ToString());
                    default: return value is byte[] b ? Encoding.UTF8.GetString(b) : value is double x ? x.ToString(CultureInfo.InvariantCulture) : value is bool f ? (f ? "1" : "0") : value.ToString();
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is OverflowException)
            {
                throw new FormatException(e.Message);
            }
        }

        static void TypeInfo(BinaryWriter w, string type)
        {
            // Strings always go out as NVARCHAR(MAX), binaries as VARBINARY(MAX) and decimals with
            // precision 38, whereas SQL Server describes each column with its declared type and
            // length.
            switch (type.Split(',')[0])
            {
                case "INT": w.Write((byte)0x26); w.Write((byte)4); break;
                case "SMALLINT": w.Write((byte)0x26); w.Write((byte)2); break;
                case "BIGINT": w.Write((byte)0x26); w.Write((byte)8); break;
                case "BIT": w.Write((byte)0x68); w.Write((byte)1); break;
                case "FLOAT": w.Write((byte)0x6D); w.Write((byte)8); break;
                case "DATETIME": w.Write((byte)0x6F); w.Write((byte)8); break;
                case "DECIMAL": w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write(byte.Parse(type.Split(',')[1])); break;
                case "VARBINARY": w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
        }

        static void WriteValue(BinaryWriter w, string type, object value)
        {
            string name = type.Split(',')[0];
            if (value == null)
            {
                if (name == "NVARCHAR" || name == "VARBINARY") w.Write(ulong.MaxValue);
                else w.Write((byte)0);
                return;
            }
            switch (name)
            {
                case "INT": w.Write((byte)4); w.Write((int)value); break;
                case "SMALLINT": w.Write((byte)2); w.Write((short)value); break;
                case "BIGINT": w.Write((byte)8); w.Write((long)value); break;
                case "BIT": w.Write((byte)1); w.Write((byte)((bool)value ? 1 : 0)); break;
                case "FLOAT": w.Write((byte)8); w.Write((double)value); break;
                case "DATETIME":
                    {
                        var d = (DateTime)value;
                        w.Write((byte)8); w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays); w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                        break;
                    }
                case "DECIMAL":
                    {
                        int scale = int.Parse(type.Split(',')[1]);
                        var unscaled = new BigInteger(Math.Round((decimal)value * (decimal)Math.Pow(10, scale)));
                        var bytes = BigInteger.Abs(unscaled).ToByteArray(true);
                        w.Write((byte)17); w.Write((byte)(unscaled.Sign < 0 ? 0 : 1)); w.Write(bytes); w.Write(new byte[16 - bytes.Length]);
                        break;
                    }
                default:
                    {
                        var bytes = value as byte[] ?? Encoding.Unicode.GetBytes((string)value);
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                        break;
                    }
            }
        }
    }
}

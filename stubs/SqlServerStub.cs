// Stand-in, not the real server: speaks as much TDS 7.4 as System.Data.SqlClient needs for the
// VSS database calls (PRELOGIN without encryption, LOGIN7, transaction-manager requests and RPC
// requests for dbo procedures and sp_executesql) and hands every call on to PostgreSQL through
// Npgsql, one PostgreSQL connection per client connection. A procedure becomes a call of the
// PostgreSQL function of that name with named arguments, its output parameters come back from the
// function's OUT columns, and a table-valued parameter becomes an array.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;

namespace Stubs {
    class SqlServerStub {
        const byte PacketReply = 0x04, PacketRpc = 0x03, PacketLogin7 = 0x10, PacketTransaction = 0x0E, PacketPreLogin = 0x12;
        const byte TypeIntN = 0x26, TypeDateTimeN = 0x6F, TypeVarChar = 0xA7, TypeNVarChar = 0xE7, TypeTvp = 0xF3;
        const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        const int PacketSize = 4096;
        // Latin1_General code page 1252, as SQL_Latin1_General_CP1_CI_AS describes it.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding VarCharEncoding;

        readonly TcpListener _listener;
        readonly string _user, _password, _database, _postgres;

        static SqlServerStub() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            VarCharEncoding = Encoding.GetEncoding(1252);
        }

        public SqlServerStub(JObject config) {
            _listener = new TcpListener(IPAddress.Loopback, (int)config["port"]);
            _user = (string)config["user"];
            _password = (string)config["password"];
            _database = (string)config["database"] ?? "vssdatabase";
            _postgres = new NpgsqlConnectionStringBuilder((string)config["postgres"]) { SearchPath = "dbo" }.ConnectionString;
        }

        /// <summary>Loads the VSS schema afresh into PostgreSQL, then takes connections.</summary>
        public void Start() {
            using (var connection = new NpgsqlConnection(_postgres)) {
                connection.Open();
                using (var command = new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vss-schema.sql")), connection))
                    command.ExecuteNonQuery();
            }
            _listener.Start();
            Task.Run(async () => {
                while (true) {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        class TypeInfo {
            public byte Type;
            public int Length;          // 0xFFFF marks a PLP (max) type
            public List<TypeInfo> Columns;   // table-valued parameter columns
        }

        class Parameter {
            public string Name;
            public bool Output;
            public TypeInfo Type;
            public object Value;
        }

        void Serve(TcpClient client) {
            NpgsqlConnection postgres = null;
            NpgsqlTransaction transaction = null;
            long transactionId = 0;
            try {
                using (client)
                using (var stream = client.GetStream()) {
                    while (true) {
                        var message = ReadMessage(stream, out var type);
                        if (message == null) return;
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        switch (type) {
                            case PacketPreLogin:
                                WritePreLogin(writer);
                                break;
                            case PacketLogin7:
                                if (!Login(message, writer)) {
                                    Send(stream, reply.ToArray());
                                    return;
                                }
                                postgres = new NpgsqlConnection(_postgres);
                                postgres.Open();
                                break;
                            case PacketTransaction:
                                var reader = new BinaryReader(new MemoryStream(message));
                                reader.BaseStream.Position = reader.ReadUInt32();     // ALL_HEADERS
                                var request = reader.ReadUInt16();
                                // The isolation level and name that TM_BEGIN_XACT carries are not
                                // read, so the PostgreSQL transaction takes that server's default
                                // isolation.
                                if (request == 5) {          // TM_BEGIN_XACT
                                    transaction = postgres.BeginTransaction();
                                    WriteTransactionChange(writer, 8, ++transactionId, 0);
                                } else if (request == 7 || request == 8) {  // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                                    if (request == 7) transaction?.Commit(); else transaction?.Rollback();
                                    transaction = null;
                                    WriteTransactionChange(writer, (byte)(request == 7 ? 10 : 9), 0, transactionId);
                                } else {
                                    WriteError(writer, 50000, "Transaction request " + request + " is not supported by this stand-in.");
                                }
                                WriteDone(writer, 0xFD, DoneFinal, 0);
                                break;
                            case PacketRpc:
                                Rpc(message, postgres, writer);
                                break;
                            default:
                                WriteError(writer, 50000, "Packet type " + type + " is not supported by this stand-in.");
                                WriteDone(writer, 0xFD, DoneError, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            } catch (IOException) {
            } finally {
                // A connection that ends without a commit leaves nothing behind.
                postgres?.Dispose();
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type) {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true) {
                if (!ReadExactly(stream, header, 8)) return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count) {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] data) {
            byte packetId = 1;
            var offset = 0;
            do {
                var size = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + size >= data.Length;
                var header = new byte[] { PacketReply, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        static void WritePreLogin(BinaryWriter writer) {
            // Options VERSION, ENCRYPTION (not supported, so no TLS), INSTOPT and MARS, then data.
            var options = new (byte Token, byte[] Data)[] {
                (0x00, new byte[] { 15, 0, 0, 0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0x00 }), (0x04, new byte[] { 0x00 })
            };
            var offset = options.Length * 5 + 1;
            foreach (var option in options) {
                writer.Write(option.Token);
                WriteBigEndian(writer, (ushort)offset);
                WriteBigEndian(writer, (ushort)option.Data.Length);
                offset += option.Data.Length;
            }
            writer.Write((byte)0xFF);
            foreach (var option in options) writer.Write(option.Data);
        }

        static void WriteBigEndian(BinaryWriter writer, ushort value) {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }

        bool Login(byte[] message, BinaryWriter writer) {
            string Field(int at) {
                var offset = BitConverter.ToUInt16(message, at);
                var length = BitConverter.ToUInt16(message, at + 2);
                return Encoding.Unicode.GetString(message, offset, length * 2);
            }
            var user = Field(40);
            // LOGIN7 sends the password with each byte's nibbles swapped and XORed with 0xA5.
            var passwordOffset = BitConverter.ToUInt16(message, 44);
            var passwordBytes = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (var i = 0; i < passwordBytes.Length; i++) {
                var b = message[passwordOffset + i] ^ 0xA5;
                passwordBytes[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            if (user != _user || Encoding.Unicode.GetString(passwordBytes) != _password) {
                WriteError(writer, 18456, "Login failed for user '" + user + "'.", 14);
                WriteDone(writer, 0xFD, DoneError, 0);
                return false;
            }
            // Any database name is accepted and echoed in the ENVCHANGE, where SQL Server fails
            // the login for a database that is missing or that the user cannot open; an empty name
            // falls back to the configured one.
            var database = Field(68);
            WriteEnvChange(writer, 1, BVarChar(database == "" ? _database : database), BVarChar(""));
            WriteEnvChange(writer, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            // The packet size is announced as 4096 whatever size the LOGIN7 asks for, and replies
            // are cut to that size in Send.
            WriteEnvChange(writer, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            var name = BVarChar("VSS stand-in");
            writer.Write((byte)0xAD);   // LOGINACK
            writer.Write((ushort)(1 + 4 + name.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write(name);
            writer.Write(new byte[] { 15, 0, 0, 0 });
            WriteDone(writer, 0xFD, DoneFinal, 0);
            return true;
        }

        static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

        static void WriteEnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue) {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        static byte[] TransactionDescriptor(long id) => id == 0 ? new byte[] { 0 } : new byte[] { 8 }.Concat(BitConverter.GetBytes(id)).ToArray();

        static void WriteTransactionChange(BinaryWriter writer, byte type, long newId, long oldId) =>
            WriteEnvChange(writer, type, TransactionDescriptor(newId), TransactionDescriptor(oldId));

        static void WriteError(BinaryWriter writer, int number, string text, byte severity = 16) {
            var message = Encoding.Unicode.GetBytes(text);
            var server = BVarChar("vss-stand-in");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)text.Length);
            writer.Write(message);
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(0);
        }

        static void WriteDone(BinaryWriter writer, byte token, ushort status, long rows) {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }

        void Rpc(byte[] message, NpgsqlConnection postgres, BinaryWriter writer) {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = reader.ReadUInt32();     // ALL_HEADERS
            var nameLength = reader.ReadUInt16();
            string procedure = null;
            if (nameLength == 0xFFFF) {
                var procedureId = reader.ReadUInt16();
                if (procedureId != 10) procedure = "#" + procedureId;    // 10 is sp_executesql
            } else {
                procedure = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            }
            reader.ReadUInt16();    // option flags
            var parameters = new List<Parameter>();
            while (reader.BaseStream.Position < reader.BaseStream.Length) {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                var status = reader.ReadByte();
                var type = ReadTypeInfo(reader);
                parameters.Add(new Parameter { Name = name.TrimStart('@'), Output = (status & 0x01) != 0, Type = type, Value = ReadValue(reader, type) });
            }
            try {
                if (procedure == null) ExecuteText(postgres, writer, parameters);
                else ExecuteProcedure(postgres, writer, procedure, parameters);
                // The return status is always 0 here, where SQL Server sends the value of the
                // procedure's RETURN.
                writer.Write((byte)0x79);   // RETURNSTATUS
                writer.Write(0);
                WriteDone(writer, 0xFE, DoneFinal, 0);
            } catch (PostgresException ex) {
                // Every PostgreSQL error goes out as number 50000 with severity 16 and
                // PostgreSQL's own text, not as the error SQL Server itself would raise.
                WriteError(writer, 50000, ex.MessageText + (ex.Detail == null ? "" : " " + ex.Detail));
                WriteDone(writer, 0xFE, DoneError, 0);
            }
        }

        static TypeInfo ReadTypeInfo(BinaryReader reader) {
            var info = new TypeInfo { Type = reader.ReadByte() };
            switch (info.Type) {
                case TypeIntN:
                case TypeDateTimeN:
                    info.Length = reader.ReadByte();
                    break;
                case TypeVarChar:
                case TypeNVarChar:
                    info.Length = reader.ReadUInt16();
                    // The collation is skipped: varchar bytes are always decoded as code page 1252
                    // in ReadValue, where SQL Server goes by the collation sent.
                    reader.ReadBytes(5);    // collation
                    break;
                case TypeTvp:
                    for (var i = 0; i < 3; i++) reader.ReadBytes(reader.ReadByte() * 2);    // database, schema, type name
                    info.Columns = new List<TypeInfo>();
                    var count = reader.ReadUInt16();
                    for (var i = 0; count != 0xFFFF && i < count; i++) {
                        reader.ReadUInt32();    // user type
                        reader.ReadUInt16();    // flags
                        info.Columns.Add(ReadTypeInfo(reader));
                        reader.ReadBytes(reader.ReadByte() * 2);
                    }
                    for (byte token; (token = reader.ReadByte()) != 0;) {
                        var n = reader.ReadUInt16();
                        reader.ReadBytes(n * (token == 0x10 ? 2 : 3));    // TVP_ORDER_UNIQUE or TVP_COLUMN_ORDERING
                    }
                    break;
                default:
                    // Only int, datetime, varchar, nvarchar and table-valued parameters are read;
                    // any other type throws here, where SQL Server reads the full set of TDS
                    // types.
                    throw new NotSupportedException("TDS type 0x" + info.Type.ToString("X2") + " is not supported by this stand-in.");
            }
            return info;
        }

        static object ReadValue(BinaryReader reader, TypeInfo info) {
            switch (info.Type) {
                case TypeIntN:
                    return reader.ReadByte() == 0 ? DBNull.Value : (object)reader.ReadInt32();
                case TypeDateTimeN:
                    // Days since 1900 and three-hundredths of a second since midnight.
                    return reader.ReadByte() == 0 ? DBNull.Value
                        : (object)new DateTime(1900, 1, 1).AddDays(reader.ReadInt32()).AddMilliseconds(Math.Round(reader.ReadUInt32() * 10 / 3.0));
                case TypeTvp:
                    // One array of the first column's values, which is all that dbo.Varchar50InParm holds.
                    var values = new List<string>();
                    while (reader.ReadByte() == 0x01)
                        for (var i = 0; i < info.Columns.Count; i++) {
                            var value = ReadValue(reader, info.Columns[i]);
                            if (i == 0) values.Add(value as string);
                        }
                    return values.ToArray();
                default:
                    byte[] bytes;
                    if (info.Length == 0xFFFF) {
                        if (reader.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                        var plp = new MemoryStream();
                        for (uint chunk; (chunk = reader.ReadUInt32()) != 0;) plp.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                        bytes = plp.ToArray();
                    } else {
                        var length = reader.ReadUInt16();
                        if (length == 0xFFFF) return DBNull.Value;
                        bytes = reader.ReadBytes(length);
                    }
                    return info.Type == TypeNVarChar ? Encoding.Unicode.GetString(bytes) : VarCharEncoding.GetString(bytes);
            }
        }

        static NpgsqlParameter PostgresParameter(Parameter parameter) {
            var type = parameter.Type.Type == TypeIntN ? NpgsqlDbType.Integer
                : parameter.Type.Type == TypeDateTimeN ? NpgsqlDbType.Timestamp
                : parameter.Type.Type == TypeTvp ? NpgsqlDbType.Array | NpgsqlDbType.Text
                : NpgsqlDbType.Text;
            return new NpgsqlParameter { NpgsqlDbType = type, Value = parameter.Value };
        }

        static string Identifier(string name) => "\"" + name.ToLowerInvariant().Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Calls the function dbo.name with the input parameters as named arguments, and sends each
        /// output parameter back from the OUT column of the same name.
        /// </summary>
        static void ExecuteProcedure(NpgsqlConnection postgres, BinaryWriter writer, string procedure, List<Parameter> parameters) {
            // Output parameters are left out of the call, so a value the client sends in one never
            // reaches the function, whereas SQL Server passes it in as the parameter's starting
            // value.
            var inputs = parameters.Where(p => !p.Output).ToList();
            var sql = "SELECT * FROM " + string.Join(".", procedure.Split('.').Select(Identifier))
                + "(" + string.Join(", ", inputs.Select((p, i) => Identifier(p.Name) + " => $" + (i + 1))) + ")";
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (var command = new NpgsqlCommand(sql, postgres)) {
                inputs.ForEach(p => command.Parameters.Add(PostgresParameter(p)));
                // Only the first row is read, and only when there are output parameters; no result
                // set is sent back, unlike SQL Server, which streams each result set a procedure
                // produces.
                using (var reader = command.ExecuteReader())
                    if (reader.Read() && parameters.Any(p => p.Output))
                        for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
            }
            for (var ordinal = 0; ordinal < parameters.Count; ordinal++) {
                var parameter = parameters[ordinal];
                if (!parameter.Output) continue;
                var name = BVarChar("@" + parameter.Name);
                writer.Write((byte)0xAC);   // RETURNVALUE
                writer.Write((ushort)ordinal);
                writer.Write(name);
                writer.Write((byte)0x01);
                writer.Write(0u);
                writer.Write((ushort)0x01);
                // Each output value is sent as a nullable 4-byte int whatever type the request
                // declared for it, whereas SQL Server answers in the parameter's declared type.
                writer.Write(TypeIntN);
                writer.Write((byte)4);
                WriteIntN(writer, row.TryGetValue(parameter.Name, out var value) ? value : DBNull.Value);
            }
        }

        static void WriteIntN(BinaryWriter writer, object value) {
            if (value == null || value is DBNull) {
                writer.Write((byte)0);
            } else {
                writer.Write((byte)4);
                writer.Write(Convert.ToInt32(value));
            }
        }

        /// <summary>
        /// Runs an sp_executesql statement as written, with SQL Server's TOP n turned into LIMIT n,
        /// and sends its rows back as one result set: int columns as int, the rest as nvarchar(max).
        /// </summary>
        static void ExecuteText(NpgsqlConnection postgres, BinaryWriter writer, List<Parameter> parameters) {
            var sql = (string)parameters[0].Value;
            // Only a TOP with a literal count right after the leading SELECT is rewritten; other
            // T-SQL reaches PostgreSQL unchanged.
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success) sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            using (var command = new NpgsqlCommand(sql, postgres)) {
                // The statement's parameter declaration list, the second parameter, is skipped:
                // each argument's PostgreSQL type comes from its TDS type alone.
                foreach (var parameter in parameters.Skip(2)) {
                    var postgresParameter = PostgresParameter(parameter);
                    postgresParameter.ParameterName = parameter.Name;
                    command.Parameters.Add(postgresParameter);
                }
                using (var reader = command.ExecuteReader()) {
                    var isInt = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetFieldType(i) == typeof(int)).ToArray();
                    writer.Write((byte)0x81);   // COLMETADATA
                    writer.Write((ushort)reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++) {
                        writer.Write(0u);
                        writer.Write((ushort)0x01);
                        if (isInt[i]) {
                            writer.Write(TypeIntN);
                            writer.Write((byte)4);
                        } else {
                            writer.Write(TypeNVarChar);
                            writer.Write((ushort)0xFFFF);
                            writer.Write(Collation);
                        }
                        writer.Write(BVarChar(reader.GetName(i)));
                    }
                    long rows = 0;
                    while (reader.Read()) {
                        rows++;
                        writer.Write((byte)0xD1);   // ROW
                        for (var i = 0; i < reader.FieldCount; i++) {
                            var value = reader.GetValue(i);
                            if (isInt[i]) {
                                WriteIntN(writer, value);
                            } else if (value is DBNull) {
                                writer.Write(ulong.MaxValue);
                            } else {
                                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
                                writer.Write((ulong)bytes.Length);
                                if (bytes.Length > 0) {
                                    writer.Write(bytes.Length);
                                    writer.Write(bytes);
                                }
                                writer.Write(0);
                            }
                        }
                    }
                    WriteDone(writer, 0xFF, (ushort)(DoneMore | DoneCount), rows);
                }
            }
        }
    }
}

// Stand-in for SQL Server: one client connection of the TDS listener. It answers PRELOGIN (no
// encryption) and LOGIN7, runs SQL batches and RPC requests (sp_executesql, stored procedures by
// name, and the parameter query of SqlCommandBuilder.DeriveParameters) on its own MariaDB
// connection, and sends the results back as TDS tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using MySqlConnector;

namespace TdsListener
{
    internal sealed class TdsSession
    {
        /// <summary>
        /// Replies always go out in 4096-byte packets; the packet size the client asks for in
        /// LOGIN7 is neither read nor confirmed, unlike SQL Server.
        /// </summary>
        private const int PacketSize = 4096;
        private const byte SqlBatchPacket = 0x01, RpcPacket = 0x03, ReplyPacket = 0x04, AttentionPacket = 0x06, LoginPacket = 0x10, PreLoginPacket = 0x12;
        private const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort SelectCommand = 0xC1;
        // Latin1_General_CI_AS: LCID 1033, case-insensitive, sort id 52 (code page 1252).
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // Answers SqlCommandBuilder.DeriveParameters: the return value, then each parameter in order.
        private const string ProcedureParametersCommandText =
            "SELECT '@RETURN_VALUE', 'RETURN', 'int', NULL, 10, 0, NULL, 0 FROM information_schema.ROUTINES " +
            "WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = @procedure AND ROUTINE_TYPE = 'PROCEDURE' " +
            "UNION ALL SELECT CONCAT('@', PARAMETER_NAME), PARAMETER_MODE, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, DATETIME_PRECISION, ORDINAL_POSITION " +
            "FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @procedure AND ROUTINE_TYPE = 'PROCEDURE' AND ORDINAL_POSITION > 0 " +
            "ORDER BY 8";

        private static readonly string[] ProcedureParameterColumns = { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE", "SS_DATETIME_PRECISION" };
        private static readonly Type[] ProcedureParameterTypes = { typeof(string), typeof(short), typeof(short), typeof(int), typeof(short), typeof(short), typeof(int) };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly MySqlConnection backend;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter writer;
        private byte packetId;

        public TdsSession(TcpClient client, string backendConnectionString)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.backend = new MySqlConnection(backendConnectionString);
            this.writer = new BinaryWriter(output, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    int start = type == SqlBatchPacket || type == RpcPacket ? SkipHeaders(message) : 0;
                    try
                    {
                        switch (type)
                        {
                            case PreLoginPacket:
                                WritePreLogin();
                                break;
                            case LoginPacket:
                                Login();
                                break;
                            case SqlBatchPacket:
                                // The batch text goes to MariaDB unchanged, so only SQL that
                                // MariaDB accepts will run, where SQL Server would parse it as
                                // T-SQL.
                                Execute(Encoding.Unicode.GetString(message, start, message.Length - start), null, false);
                                break;
                            case RpcPacket:
                                ExecuteRpc(new TdsReader(message, start));
                                break;
                            case AttentionPacket:
                                // Only acknowledges the attention: messages are handled one after
                                // another, so nothing is still running to cancel, unlike SQL
                                // Server, which stops the current request first.
                                WriteDone(DoneToken, DoneAttention, 0, 0);
                                break;
                            default:
                                throw new NotSupportedException("TDS packet type " + type + " is not supported.");
                        }
                    }
                    catch (Exception e) when (e is not IOException)
                    {
                        WriteError(e);
                        WriteDone(DoneToken, DoneError, 0, 0);
                    }
                    SendPackets(true);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                backend.Dispose();
                client.Dispose();
            }
        }

        private void Login()
        {
            backend.Open();
            string program = "TdsListener";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + program.Length * 2));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteShortString(program);
            writer.Write(new byte[] { 11, 0, 0, 0 });

            WriteEnvironmentChange(1, backend.Database, "master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + Collation.Length));
            writer.Write((byte)7);
            writer.Write((byte)Collation.Length);
            writer.Write(Collation);
            writer.Write((byte)0);
            WriteDone(DoneToken, 0, 0, 0);
        }

        private void ExecuteRpc(TdsReader reader)
        {
            ushort nameLength = reader.UInt16();
            // Of the procedure ids SqlClient can send in place of a name, only the one for
            // sp_executesql is known; any other, such as the one for sp_prepexec, leaves the name
            // empty, where SQL Server runs that procedure.
            string name = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "") : reader.String(nameLength);
            reader.UInt16();
            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd)
            {
                string parameterName = reader.String(reader.Byte());
                reader.Byte();
                parameters.Add(new KeyValuePair<string, object>(parameterName, reader.ParameterValue()));
            }

            string procedure = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']', '"');
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The statement, then the parameter declarations, then the values by name.
                List<MySqlParameter> values = new List<MySqlParameter>();
                // The declaration list in the second parameter is not read, so values reach
                // MariaDB with the types they arrived in; SQL Server converts them to the declared
                // types.
                for (int i = 2; i < parameters.Count; i++)
                    values.Add(new MySqlParameter(parameters[i].Key, parameters[i].Value));
                Execute((string)parameters[0].Value, values, true);
            }
            else if (procedure.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
                DescribeProcedure((string)Find(parameters, "procedure_name"));
            else
                CallProcedure(procedure, parameters);
        }

        private void CallProcedure(string procedure, List<KeyValuePair<string, object>> arguments)
        {
            StringBuilder commandText = new StringBuilder("CALL `").Append(procedure.Replace("`", "``")).Append("`(");
            List<MySqlParameter> values = new List<MySqlParameter>();
            foreach (object[] row in Query(ProcedureParametersCommandText, procedure))
            {
                if ((string)row[1] == "RETURN")
                    continue;
                string name = "@p" + values.Count;
                commandText.Append(values.Count > 0 ? ", " : "").Append(name);
                // Arguments are matched to procedure parameters by name, and a missing one is
                // passed as NULL, whereas SQL Server uses the parameter's default or raises an
                // error.
                values.Add(new MySqlParameter(name, Find(arguments, ((string)row[0]).Substring(1))));
            }
            Execute(commandText.Append(")").ToString(), values, true);
        }

        private void DescribeProcedure(string procedure)
        {
            int[] scales = new int[ProcedureParameterColumns.Length];
            WriteColumns(ProcedureParameterColumns, ProcedureParameterTypes, scales);
            int count = 0;
            foreach (object[] row in Query(ProcedureParametersCommandText, procedure))
            {
                short sqlDbType = GetSqlDbType((string)row[2]);
                // Longer than a SQL Server parameter holds: 0, which SqlClient takes as (max).
                object length = null;
                if (!(row[3] is DBNull))
                {
                    long maximum = Convert.ToInt64(row[3]);
                    length = maximum > (sqlDbType == 21 ? 8000 : 4000) ? 0 : (int)maximum;
                }
                WriteRow(ProcedureParameterTypes, scales, new object[]
                {
                    row[0], GetParameterType((string)row[1]), sqlDbType, length,
                    row[4] is DBNull ? null : (object)Convert.ToInt16(row[4]), row[5] is DBNull ? null : (object)Convert.ToInt16(row[5]),
                    row[6] is DBNull ? null : (object)Convert.ToInt32(row[6])
                });
                count++;
            }
            WriteDone(DoneInProcToken, DoneMore | DoneCount, SelectCommand, count);
            WriteReturnStatus();
        }

        private List<object[]> Query(string commandText, string procedure)
        {
            List<object[]> rows = new List<object[]>();
            using (MySqlCommand command = new MySqlCommand(commandText, backend))
            {
                command.Parameters.AddWithValue("@procedure", procedure);
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static object Find(List<KeyValuePair<string, object>> parameters, string name)
        {
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                if (parameter.Key.TrimStart('@').Equals(name, StringComparison.OrdinalIgnoreCase))
                    return parameter.Value;
            }
            return DBNull.Value;
        }

        private static short GetParameterType(string mode)
        {
            switch (mode)
            {
                case "INOUT": return 2;
                case "OUT": return 3;
                case "RETURN": return 4;
                default: return 1;
            }
        }

        // The System.Data.SqlDbType for a MariaDB type name.
        private static short GetSqlDbType(string type)
        {
            switch (type)
            {
                case "bigint": return 0;
                case "binary": return 1;
                case "bit": return 2;
                case "datetime": case "timestamp": return 4;
                case "decimal": return 5;
                case "double": return 6;
                case "int": case "mediumint": return 8;
                case "char": return 10;
                case "float": return 13;
                case "smallint": return 16;
                case "tinyint": return 20;
                case "varbinary": case "tinyblob": case "blob": case "mediumblob": case "longblob": return 21;
                case "date": return 31;
                case "time": return 32;
                default: return 12;
            }
        }

        // Runs SQL on MariaDB; in a procedure call (RPC) the counts go in DONEINPROC and the reply
        // ends with the return status and DONEPROC.
        private void Execute(string commandText, List<MySqlParameter> parameters, bool inProcedure)
        {
            byte done = inProcedure ? DoneInProcToken : DoneToken;
            try
            {
                using (MySqlCommand command = new MySqlCommand(commandText, backend))
                {
                    if (parameters != null)
                        command.Parameters.AddRange(parameters.ToArray());
                    using (MySqlDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResult(reader, done);
                        }
                        while (reader.NextResult());
                        int affected = reader.RecordsAffected;
                        // Affected rows are reported once, as the total over all statements, while
                        // SQL Server sends a count after each statement.
                        WriteDone(done, (ushort)((affected >= 0 ? DoneCount : 0) | (inProcedure ? DoneMore : 0)), 0, Math.Max(affected, 0));
                    }
                }
                // No RETURNVALUE tokens are written, so OUT and INOUT values never reach the
                // client as they would from SQL Server.
                if (inProcedure)
                    WriteReturnStatus();
            }
            catch (MySqlException e)
            {
                WriteError(e);
                WriteDone(inProcedure ? DoneProcToken : DoneToken, DoneError, 0, 0);
            }
        }

        private void WriteResult(MySqlDataReader reader, byte done)
        {
            int count = reader.FieldCount;
            string[] names = new string[count];
            Type[] types = new Type[count];
            int[] scales = new int[count];
            var schema = reader.GetColumnSchema();
            for (int i = 0; i < count; i++)
            {
                names[i] = reader.GetName(i);
                types[i] = GetColumnType(reader.GetFieldType(i));
                scales[i] = Math.Min(schema[i].NumericScale ?? 0, 38);
            }
            WriteColumns(names, types, scales);

            int rows = 0;
            object[] values = new object[count];
            while (reader.Read())
            {
                reader.GetValues(values);
                WriteRow(types, scales, values);
                rows++;
            }
            WriteDone(done, DoneMore | DoneCount, SelectCommand, rows);
        }

        // The column type that carries values of a CLR type: wider integers where SQL Server has no
        // unsigned one, and text for the rest.
        private static Type GetColumnType(Type type)
        {
            if (type == typeof(sbyte))
                return typeof(short);
            if (type == typeof(ushort))
                return typeof(int);
            if (type == typeof(uint))
                return typeof(long);
            if (type == typeof(ulong))
                return typeof(decimal);
            if (type == typeof(bool) || type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(long) ||
                type == typeof(float) || type == typeof(double) || type == typeof(decimal) || type == typeof(DateTime) ||
                type == typeof(Guid) || type == typeof(byte[]))
                return type;
            // Any type outside the list, including TimeSpan for MariaDB time columns, is sent as
            // text, where SQL Server would send a time column.
            return typeof(string);
        }

        private void WriteColumns(string[] names, Type[] types, int[] scales)
        {
            writer.Write((byte)0x81);
            writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                // Every column is marked nullable, and text and binary go out as nvarchar(max) and
                // varbinary(max), rather than with the declared type and length that SQL Server
                // reports.
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                Type type = types[i];
                if (type == typeof(string))
                {
                    writer.Write((byte)0xE7);
                    writer.Write((ushort)0xFFFF);
                    writer.Write(Collation);
                }
                else if (type == typeof(byte[]))
                {
                    writer.Write((byte)0xA5);
                    writer.Write((ushort)0xFFFF);
                }
                else if (type == typeof(decimal))
                    writer.Write(new byte[] { 0x6A, 17, 38, (byte)scales[i] });
                else if (type == typeof(DateTime))
                    writer.Write(new byte[] { 0x2A, 7 });
                else if (type == typeof(bool))
                    writer.Write(new byte[] { 0x68, 1 });
                else if (type == typeof(float) || type == typeof(double))
                    writer.Write(new byte[] { 0x6D, (byte)GetSize(type) });
                else if (type == typeof(Guid))
                    writer.Write(new byte[] { 0x24, 16 });
                else
                    writer.Write(new byte[] { 0x26, (byte)GetSize(type) });
                WriteShortString(names[i].Length > 255 ? names[i].Substring(0, 255) : names[i]);
            }
        }

        private static int GetSize(Type type)
        {
            if (type == typeof(byte))
                return 1;
            if (type == typeof(short))
                return 2;
            if (type == typeof(int) || type == typeof(float))
                return 4;
            return 8;
        }

        private void WriteRow(Type[] types, int[] scales, object[] values)
        {
            writer.Write((byte)0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                object value = values[i] is DBNull ? null : values[i];
                Type type = types[i];
                if (type == typeof(string) || type == typeof(byte[]))
                {
                    if (value == null)
                    {
                        writer.Write(ulong.MaxValue);
                        continue;
                    }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    writer.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                    writer.Write(0);
                }
                else if (value == null)
                    writer.Write((byte)0);
                else if (type == typeof(decimal))
                {
                    int[] bits = decimal.GetBits(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
                    BigInteger mantissa = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    int scale = (bits[3] >> 16) & 0xFF;
                    mantissa = scale <= scales[i] ? mantissa * BigInteger.Pow(10, scales[i] - scale) : mantissa / BigInteger.Pow(10, scale - scales[i]);
                    byte[] data = new byte[16];
                    mantissa.TryWriteBytes(data, out _, isUnsigned: true);
                    writer.Write((byte)17);
                    writer.Write((byte)(bits[3] < 0 ? 0 : 1));
                    writer.Write(data);
                }
                else if (type == typeof(DateTime))
                {
                    DateTime date = (DateTime)value;
                    writer.Write((byte)8);
                    writer.Write(BitConverter.GetBytes(date.TimeOfDay.Ticks), 0, 5);
                    writer.Write(BitConverter.GetBytes((date - DateTime.MinValue).Days), 0, 3);
                }
                else if (type == typeof(Guid))
                {
                    writer.Write((byte)16);
                    writer.Write(((Guid)value).ToByteArray());
                }
                else if (type == typeof(bool))
                {
                    writer.Write((byte)1);
                    writer.Write((bool)value);
                }
                else if (type == typeof(float))
                {
                    writer.Write((byte)4);
                    writer.Write(Convert.ToSingle(value, CultureInfo.InvariantCulture));
                }
                else if (type == typeof(double))
                {
                    writer.Write((byte)8);
                    writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    int size = GetSize(type);
                    writer.Write((byte)size);
                    writer.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, size);
                }
            }
            if (output.Length >= PacketSize)
                SendPackets(false);
        }

        private void WriteDone(byte token, ushort status, ushort command, long count)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        private void WriteReturnStatus()
        {
            writer.Write((byte)0x79);
            // The return status is always 0; SQL Server sends the value the procedure returned.
            writer.Write(0);
            WriteDone(DoneProcToken, 0, 0, 0);
        }

        private void WriteError(Exception e)
        {
            string message = e.Message;
            string server = "TdsListener";
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            // The number is MariaDB's own error code rather than a SQL Server one, and state 1 and
            // class 16 are fixed whatever the error.
            writer.Write(e is MySqlException ? ((MySqlException)e).Number : 50000);
            writer.Write((byte)1);
            writer.Write((byte)16);
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            WriteShortString(server);
            writer.Write((byte)0);
            writer.Write(0);
        }

        private void WriteEnvironmentChange(byte type, string newValue, string oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            writer.Write(type);
            WriteShortString(newValue);
            WriteShortString(oldValue);
        }

        private void WriteShortString(string value)
        {
            writer.Write((byte)value.Length);
            writer.Write(Encoding.Unicode.GetBytes(value));
        }

        // PRELOGIN reply: version, encryption not supported, no instance, no MARS.
        private void WritePreLogin()
        {
            writer.Write(new byte[]
            {
                0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                11, 0, 0, 0, 0, 0, 2, 0, 0
            });
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private byte[] ReadMessage(out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    return false;
                read += count;
            }
            return true;
        }

        // Sends the written tokens in packets; unless last, what does not fill a packet stays.
        private void SendPackets(bool last)
        {
            writer.Flush();
            byte[] data = output.ToArray();
            int offset = 0;
            const int payload = PacketSize - 8;
            while (true)
            {
                int length = Math.Min(payload, data.Length - offset);
                bool end = last && offset + length == data.Length;
                if (!end && length < payload)
                    break;
                byte[] packet = new byte[length + 8];
                packet[0] = ReplyPacket;
                packet[1] = (byte)(end ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = ++packetId;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
                if (end)
                    break;
            }
            output.SetLength(0);
            output.Write(data, offset, data.Length - offset);
        }
    }
}

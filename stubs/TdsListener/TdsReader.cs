// Stand-in for SQL Server: reads the fields of a TDS request and the RPC parameter values that
// SqlClient sends (TYPE_INFO followed by the value), as CLR values for MySqlConnector.
using System;
using System.IO;
using System.Numerics;
using System.Text;

namespace TdsListener
{
    internal sealed class TdsReader
    {
        private static readonly DateTime SqlDateTimeEpoch = new DateTime(1900, 1, 1);
        private readonly byte[] data;
        private int position;

        public TdsReader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool AtEnd
        {
            get { return position >= data.Length; }
        }

        public byte Byte()
        {
            return data[position++];
        }

        public ushort UInt16()
        {
            position += 2;
            return BitConverter.ToUInt16(data, position - 2);
        }

        public int Int32()
        {
            position += 4;
            return BitConverter.ToInt32(data, position - 4);
        }

        public byte[] Bytes(int count)
        {
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        public string String(int characters)
        {
            return Encoding.Unicode.GetString(Bytes(characters * 2));
        }

        private long Integer(int size)
        {
            byte[] bytes = new byte[8];
            Buffer.BlockCopy(data, position, bytes, 0, size);
            position += size;
            return BitConverter.ToInt64(bytes, 0);
        }

        public object ParameterValue()
        {
            byte type = Byte();
            int length;
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x24: // GUIDN
                    Byte();
                    length = Byte();
                    if (length == 0)
                        return DBNull.Value;
                    if (type == 0x68)
                        return Byte() != 0;
                    if (type == 0x24)
                        return new Guid(Bytes(16));
                    if (type == 0x6D)
                        return length == 4 ? (object)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                    if (type == 0x6F && length == 4)
                        return SqlDateTimeEpoch.AddDays(UInt16()).AddMinutes(UInt16());
                    if (type == 0x6F)
                        return SqlDateTimeEpoch.AddDays(Int32()).AddMilliseconds(Math.Round((uint)Int32() * 10 / 3.0));
                    long value = Integer(length);
                    return length == 1 ? (byte)value : length == 2 ? (short)value : length == 4 ? (object)(int)value : value;
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    Byte();
                    Byte();
                    byte scale = Byte();
                    length = Byte();
                    if (length == 0)
                        return DBNull.Value;
                    bool positive = Byte() == 1;
                    decimal number = (decimal)new BigInteger(Bytes(length - 1), isUnsigned: true) / (decimal)BigInteger.Pow(10, scale);
                    return positive ? number : -number;
                case 0x28: // DATEN
                    return Byte() == 0 ? (object)DBNull.Value : DateTime.MinValue.AddDays(Integer(3));
                case 0x29: // TIMEN
                case 0x2A: // DATETIME2N
                    scale = Byte();
                    length = Byte();
                    if (length == 0)
                        return DBNull.Value;
                    long ticks = Integer(type == 0x29 ? length : length - 3) * (long)Math.Pow(10, 7 - scale);
                    if (type == 0x29)
                        return new TimeSpan(ticks);
                    return DateTime.MinValue.AddDays(Integer(3)).AddTicks(ticks);
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                    ushort maximum = UInt16();
                    // The five collation bytes are skipped, so single-byte text is always decoded
                    // as Latin1, whereas SQL Server decodes it by the code page of the collation
                    // sent with the value.
                    position += 5;
                    byte[] text = Variable(maximum);
                    if (text == null)
                        return DBNull.Value;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(text);
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    return (object)Variable(UInt16()) ?? DBNull.Value;
                default:
                    // Any other parameter type, such as money or xml, is refused here, while SQL
                    // Server accepts them.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        // A USHORTLEN value, or a partially length-prefixed one where the maximum is 0xFFFF.
        private byte[] Variable(ushort maximum)
        {
            if (maximum != 0xFFFF)
            {
                ushort length = UInt16();
                return length == 0xFFFF ? null : Bytes(length);
            }
            long total = Integer(8);
            if (total == -1)
                return null;
            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = Int32()) != 0)
                value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }
    }
}

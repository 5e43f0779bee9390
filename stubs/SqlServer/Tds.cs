// Part of the SQL Server stand-in (see SqlServer.cs): reading the typed values of RPC parameters and
// writing TDS tokens.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class Reader
    {
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        private static readonly Encoding Ansi = Encoding.GetEncoding(1252);
        private readonly byte[] _data;
        private int _position;

        public Reader(byte[] data, int position)
        {
            _data = data;
            _position = position;
        }

        public bool AtEnd { get { return _position >= _data.Length; } }

        public byte Byte() { return _data[_position++]; }

        public int UInt16() { _position += 2; return BitConverter.ToUInt16(_data, _position - 2); }

        public int Int32() { _position += 4; return BitConverter.ToInt32(_data, _position - 4); }

        public byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            Buffer.BlockCopy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }

        public string Unicode(int characters) { return Encoding.Unicode.GetString(Bytes(characters * 2)); }

        /// <summary>
        /// One TYPE_INFO and the value that follows it, as a .NET value (DBNull for NULL).
        /// </summary>
        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x30: return (int)Byte();
                case 0x34: return (int)BitConverter.ToInt16(Bytes(2), 0);
                case 0x38: return Int32();
                case 0x7F: return BitConverter.ToInt64(Bytes(8), 0);
                case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
                case 0x3D: return DateTimeValue(Bytes(8));
                case 0x26: // INTN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                case 0x68: // BITN
                    Byte();
                    return Sized(type, Bytes(Byte()));
                case 0x2B: // DATETIMEOFFSETN
                    int scale = Byte();
                    int length = Byte();
                    return length == 0 ? (object)DBNull.Value : DateTimeOffsetValue(Bytes(length), scale);
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    bool max = UInt16() == 0xFFFF;
                    // The five collation bytes are skipped, so non-Unicode text is always decoded
                    // as code page 1252, whereas SQL Server decodes it with the code page of the
                    // collation sent here.
                    Bytes(5);
                    byte[] text = max ? Plp() : ShortLengthBytes();
                    return text == null ? DBNull.Value : (object)(type >= 0xE7 ? Encoding.Unicode : Ansi).GetString(text);
                case 0x23: // TEXT
                case 0x63: // NTEXT
                    Int32();
                    Bytes(5);
                    int size = Int32();
                    return size == -1 ? DBNull.Value : (object)(type == 0x63 ? Encoding.Unicode : Ansi).GetString(Bytes(size));
                default:
                    // Only the types listed above are read; parameter types SQL Server accepts,
                    // such as DECIMAL, NUMERIC or UNIQUEIDENTIFIER, end in an exception here.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not read by this stand-in");
            }
        }

        private byte[] ShortLengthBytes()
        {
            int length = UInt16();
            return length == 0xFFFF ? null : Bytes(length);
        }

        /// <summary>
        /// A partially length-prefixed value: its total length, then chunks up to a zero length.
        /// </summary>
        private byte[] Plp()
        {
            if (BitConverter.ToUInt64(Bytes(8), 0) == ulong.MaxValue) return null;
            var value = new MemoryStream();
            for (int chunk = Int32(); chunk > 0; chunk = Int32()) value.Write(Bytes(chunk), 0, chunk);
            return value.ToArray();
        }

        private static object Sized(byte type, byte[] value)
        {
            if (value.Length == 0) return DBNull.Value;
            switch (type)
            {
                case 0x26: return value.Length == 8 ? BitConverter.ToInt64(value, 0) : value.Length == 4 ? BitConverter.ToInt32(value, 0) : value.Length == 2 ? BitConverter.ToInt16(value, 0) : (object)(int)value[0];
                case 0x6D: return value.Length == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
                case 0x68: return value[0] != 0;
                default: return DateTimeValue(value);
            }
        }

        /// <summary>
        /// Days since 1900-01-01, then three-hundredths of a second since midnight.
        /// </summary>
        private static DateTime DateTimeValue(byte[] value)
        {
            return SqlEpoch.AddDays(BitConverter.ToInt32(value, 0)).AddMilliseconds(BitConverter.ToUInt32(value, 4) * 10 / 3.0);
        }

        /// <summary>
        /// UTC time of day in units of 10^-scale seconds, days since 0001-01-01, offset in minutes.
        /// </summary>
        private static DateTimeOffset DateTimeOffsetValue(byte[] value, int scale)
        {
            int timeLength = value.Length - 5;
            long time = 0;
            for (int i = timeLength - 1; i >= 0; i--) time = time << 8 | value[i];
            int days = value[timeLength] | value[timeLength + 1] << 8 | value[timeLength + 2] << 16;
            long ticks = time * (long)Math.Pow(10, 7 - scale);
            var utc = new DateTimeOffset(new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks), TimeSpan.Zero);
            return utc.ToOffset(TimeSpan.FromMinutes(BitConverter.ToInt16(value, timeLength + 3)));
        }
    }

    internal sealed class Writer
    {
        private readonly MemoryStream _stream = new MemoryStream();

        public Writer Byte(byte value) { _stream.WriteByte(value); return this; }

        public Writer Bytes(byte[] value) { _stream.Write(value, 0, value.Length); return this; }

        public Writer UInt16(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }

        public Writer UInt16BigEndian(int value) { return Byte((byte)(value >> 8)).Byte((byte)value); }

        public Writer Int32(int value) { return Bytes(BitConverter.GetBytes(value)); }

        public Writer Int64(long value) { return Bytes(BitConverter.GetBytes(value)); }

        /// <summary>
        /// A string with its length in characters as one byte.
        /// </summary>
        public Writer BVarChar(string value) { return Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }

        public byte[] ToArray() { return _stream.ToArray(); }
    }
}

/*
 * Reads and writes big-endian words and double words on a stream; reads throw EndOfStreamException
 * at the stream's end.
 */
using System;
using System.IO;

namespace dalreNor.common
{
    /// <summary>
    /// Big-endian (network order) words and double words on a stream.
    /// </summary>
    public class bindata
    {
        private static int Next(Stream s)
        {
            int b = s.ReadByte();
            if (b == -1)
                throw new EndOfStreamException();
            return b;
        }

        public static ushort ReadWord(Stream s)
        {
            // Operands are read left to right, so the first byte becomes the high byte: 0x12 then
            // 0x34 gives 0x1234.
            return (ushort)((Next(s) << 8) | Next(s));
        }

        public static void WriteWord(Stream s, ushort value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        public static long ReadDWord(Stream s)
        {
            return ((long)ReadWord(s) << 16) | ReadWord(s);
        }

        /// <summary>
        /// The low 32 bits of value.
        /// </summary>
        public static void WriteDWord(Stream s, long value)
        {
            // The casts keep bits 16 to 31 and 0 to 15, so any bits above 32 are dropped.
            WriteWord(s, (ushort)(value >> 16));
            WriteWord(s, (ushort)value);
        }
    }
}

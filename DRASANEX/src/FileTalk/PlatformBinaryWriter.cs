/*
 * Writes values to a stream in big- or little-endian order, chosen once at construction. Numeric
 * writes of 2, 4 or 8 bytes first emit zero bytes until the stream position is a multiple of that
 * size, so the layout depends on call order. Bytes, bools and chars are written unaligned. Strings
 * are written either zero-terminated or padded to a fixed width.
 */
using System;
using System.Text;
using System.IO;

namespace DRASANEX.FileTalk
{
    public sealed class PlatformBinaryWriter
    {
        private bool mBigEndian;
        private BinaryWriter mWriter;

        public PlatformBinaryWriter(bool bigEndian, Stream stream)
        {
            mBigEndian = bigEndian;
            // With ASCII encoding, each char passed to mWriter.Write(char) becomes one byte, which
            // the string writers rely on.
            mWriter = new BinaryWriter(stream, Encoding.ASCII);
        }

        public void Close()
        {
            mWriter.Close();
        }

        public void Flush()
        {
            mWriter.Flush();
        }

        public long Position
        {
            get { return mWriter.BaseStream.Position; }
        }

        public long Seek(int offset, SeekOrigin origin)
        {
            return mWriter.Seek(offset, origin);
        }

        public void Pad(long pad)
        {
            while (pad-- > 0)
                mWriter.Write((byte)0);
        }

        public void Align(int alignment)
        {
            if (alignment > 0)
            {
                // Alignment follows the base stream's absolute position. For example, at position
                // 5 with alignment 4 the remainder is 1, so 3 zero bytes are written to reach 8. A
                // zero or negative alignment writes nothing.
                long padding = Position % alignment;
                if (padding > 0)
                    Pad(alignment - padding);
            }
        }

        public void Write(byte[] value)
        {
            mWriter.Write(value);
        }

        public void Write(byte value)
        {
            mWriter.Write(value);
        }

        public void Write(sbyte value)
        {
            mWriter.Write(value);
        }

        public void Write(short value)
        {
            Align(2);
            // In big-endian mode the most significant byte is written first. For example, 0x1234
            // is written as 0x12 then 0x34. Casting to byte keeps only the low 8 bits of each
            // shifted value.
            if (mBigEndian)
            {
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(ushort value)
        {
            Align(2);
            if (mBigEndian)
            {
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(int value)
        {
            Align(4);
            if (mBigEndian)
            {
                // The shifts walk from the top byte down. For example, 0x01020304 is written as 01
                // 02 03 04.
                mWriter.Write((byte)(value >> 24));
                mWriter.Write((byte)(value >> 16));
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(uint value)
        {
            Align(4);
            if (mBigEndian)
            {
                mWriter.Write((byte)(value >> 24));
                mWriter.Write((byte)(value >> 16));
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(long value)
        {
            Align(8);
            if (mBigEndian)
            {
                // The same high-to-low order applies here across all eight bytes of the 64-bit
                // value.
                mWriter.Write((byte)(value >> 56));
                mWriter.Write((byte)(value >> 48));
                mWriter.Write((byte)(value >> 40));
                mWriter.Write((byte)(value >> 32));
                mWriter.Write((byte)(value >> 24));
                mWriter.Write((byte)(value >> 16));
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(ulong value)
        {
            Align(8);
            if (mBigEndian)
            {
                mWriter.Write((byte)(value >> 56));
                mWriter.Write((byte)(value >> 48));
                mWriter.Write((byte)(value >> 40));
                mWriter.Write((byte)(value >> 32));
                mWriter.Write((byte)(value >> 24));
                mWriter.Write((byte)(value >> 16));
                mWriter.Write((byte)(value >> 8));
                mWriter.Write((byte)(value));
            }
            else
                mWriter.Write(value);
        }

        public void Write(char value)
        {
            // Convert.ToByte throws OverflowException for a char above 255.
            mWriter.Write(Convert.ToByte(value));
        }

        public void Write(string value)
        {
            // No length prefix is written. Each character goes out as one ASCII byte, followed by
            // a single zero byte.
            char[] charArray = value.ToCharArray();
            foreach (char character in charArray)
            {
                mWriter.Write(character);
            }
            mWriter.Write((byte)0); // null-terminator
        }

        public void Write(string value, int fixedLength)
        {
            char[] charArray = value.ToCharArray();
            for (int i = 0; i < fixedLength; ++i)
            {
                // Exactly fixedLength bytes are written. At most fixedLength - 1 characters are
                // copied and the rest are zeros. For example, "abcdef" with 4 gives "abc\0", and
                // "ab" with 4 gives "ab\0\0". A fixedLength of 0 writes nothing.
                if (i < fixedLength - 1 && i < charArray.Length)
                    mWriter.Write(charArray[i]);
                else
                    mWriter.Write((byte)0);
            }
        }

        public void Write(float value)
        {
            Align(4);
            if (mBigEndian)
            {
                // GetBytes returns the bytes in host order. Writing index 3 down to 0 emits them
                // in the reverse of that order.
                byte[] bytes = BitConverter.GetBytes(value);
                mWriter.Write(bytes[3]);
                mWriter.Write(bytes[2]);
                mWriter.Write(bytes[1]);
                mWriter.Write(bytes[0]);
            }
            else
                mWriter.Write(value);
        }

        public void Write(double value)
        {
            Align(8);
            if (mBigEndian)
            {
                // As for float, the eight host-order bytes are written from the last index to the
                // first.
                byte[] bytes = BitConverter.GetBytes(value);
                mWriter.Write(bytes[7]);
                mWriter.Write(bytes[6]);
                mWriter.Write(bytes[5]);
                mWriter.Write(bytes[4]);
                mWriter.Write(bytes[3]);
                mWriter.Write(bytes[2]);
                mWriter.Write(bytes[1]);
                mWriter.Write(bytes[0]);
            }
            else
                mWriter.Write(value);
        }

        public void Write(bool value)
        {
            // A bool is one byte and is written without alignment.
            mWriter.Write(value);
        }
    }
}

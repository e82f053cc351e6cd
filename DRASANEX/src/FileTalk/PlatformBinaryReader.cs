/*
 * Reads values from a stream in big- or little-endian order, chosen once at construction. Each
 * 32-bit read first skips bytes until the stream position is a multiple of 4. A caller must
 * therefore read fields in the same order and alignment they were laid out. A string is read as a
 * 32-bit length, then ASCII bytes.
 */
using System;
using System.Text;
using System.IO;

namespace DRASANEX.FileTalk
{
    public class PlatformBinaryReader
    {
        private bool mBigEndian;
        private BinaryReader mBinaryReader;

        public PlatformBinaryReader(bool bigEndian, Stream stream)
        {
            mBigEndian = bigEndian;
            mBinaryReader = new BinaryReader(stream);
        }

        public void Close()
        {
            mBinaryReader.Close();
        }

        public long Position
        {
            get { return mBinaryReader.BaseStream.Position; }
        }

        public void ReadPadding(long pad)
        {
            while (pad-- > 0)
                mBinaryReader.ReadByte();
        }

        public void ReadAlignmentPadding(int alignment)
        {
            if (alignment > 0)
            {
                // Position is the base stream's absolute position. For example, at position 6 with
                // alignment 4 the remainder is 2, so 2 bytes are skipped to reach 8. A zero or
                // negative alignment skips nothing.
                long padding = Position % alignment;
                if (padding > 0)
                    ReadPadding(alignment - padding);
            }
        }

        public uint ReadUint32()
        {
            ReadAlignmentPadding(4);

            if (mBigEndian)
            {
                byte[] valueBytes = new byte[sizeof(uint)];
                // The bytes are stored back to front, so the first stream byte lands in the last
                // slot before BitConverter combines them in host order.
                for (int i = valueBytes.Length - 1; i >= 0; --i)
                {
                    valueBytes[i] = mBinaryReader.ReadByte();
                }

                return BitConverter.ToUInt32(valueBytes, 0);
            }

            return mBinaryReader.ReadUInt32();
        }

        public int ReadInt32()
        {
            ReadAlignmentPadding(4);

            if (mBigEndian)
            {
                byte[] valueBytes = new byte[sizeof(int)];
                for (int i = valueBytes.Length - 1; i >= 0; --i)
                {
                    valueBytes[i] = mBinaryReader.ReadByte();
                }

                return BitConverter.ToInt32(valueBytes, 0);
            }

            return mBinaryReader.ReadInt32();
        }

        public bool ReadBool()
        {
            return mBinaryReader.ReadBoolean();
        }

        public string ReadString()
        {
            // The length counts the terminator. A length of 6 reads 5 text bytes and then drops
            // the sixth.
            uint length = ReadUint32();
            --length;

            byte[] strBytes = mBinaryReader.ReadBytes((int)length);
            mBinaryReader.ReadByte(); // the \0 terminator

            return Encoding.ASCII.GetString(strBytes);
        }
    }
}

// Stand-in for FishNet (networking): writes values to bytes (little-endian, packed whole numbers as zigzag varints).
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    /// <summary>
    /// Writes values into a growing byte buffer.
    /// </summary>
    public class Writer
    {
        private byte[] _buffer = new byte[64];

        /// <summary>
        /// Bytes written.
        /// </summary>
        public int Length { get; private set; }

        static Writer()
        {
            GenericWriter<string>.Write = (w, v) => w.WriteString(v);
        }

        /// <summary>
        /// The bytes written.
        /// </summary>
        public ArraySegment<byte> GetArraySegment()
        {
            return new ArraySegment<byte>(_buffer, 0, Length);
        }

        /// <summary>
        /// Writes one byte.
        /// </summary>
        public void WriteByte(byte value)
        {
            Reserve(1)[0] = value;
        }

        /// <summary>
        /// Writes a bool as one byte.
        /// </summary>
        public void WriteBoolean(bool value)
        {
            WriteByte(value ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Writes an int: four bytes unpacked, a zigzag varint packed.
        /// </summary>
        public void WriteInt32(int value, AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
            else
                WritePacked((ulong)(uint)((value << 1) ^ (value >> 31)));
        }

        /// <summary>
        /// Writes a uint: four bytes unpacked, a varint packed.
        /// </summary>
        public void WriteUInt32(uint value, AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);
            else
                WritePacked(value);
        }

        /// <summary>
        /// Writes a long: eight bytes unpacked, a zigzag varint packed.
        /// </summary>
        public void WriteInt64(long value, AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
            else
                WritePacked((ulong)((value << 1) ^ (value >> 63)));
        }

        /// <summary>
        /// Writes a float as four bytes.
        /// </summary>
        public void WriteSingle(float value, AutoPackType packType = AutoPackType.Unpacked)
        {
            BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);
        }

        /// <summary>
        /// Writes a double as eight bytes.
        /// </summary>
        public void WriteDouble(double value)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(Reserve(8), value);
        }

        /// <summary>
        /// Writes a string as its UTF-8 byte count (-1 for null) then the bytes.
        /// </summary>
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteInt32(count);
            Encoding.UTF8.GetBytes(value, Reserve(count));
        }

        /// <summary>
        /// Writes x, y and z as floats.
        /// </summary>
        public void WriteVector3(Vector3 value)
        {
            WriteSingle(value.x);
            WriteSingle(value.y);
            WriteSingle(value.z);
        }

        /// <summary>
        /// Writes an array as its length (-1 for null) then each element with the writer of T.
        /// </summary>
        public void WriteArray<T>(T[] value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }
            WriteInt32(value.Length);
            foreach (T item in value)
                Write(item);
        }

        /// <summary>
        /// Writes a value with the writer registered for T.
        /// </summary>
        public void Write<T>(T value)
        {
            Action<Writer, T> write = GenericWriter<T>.Write;
            if (write == null)
                throw new InvalidOperationException($"No writer for {typeof(T).FullName}.");
            write(this, value);
        }

        private void WritePacked(ulong value)
        {
            while (value >= 0x80)
            {
                WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            WriteByte((byte)value);
        }

        private Span<byte> Reserve(int count)
        {
            if (Length + count > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + count));
            Span<byte> span = new Span<byte>(_buffer, Length, count);
            Length += count;
            return span;
        }
    }
}

// Stand-in for FishNet (networking): reads what Writer wrote.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace FishNet.Serializing
{
    /// <summary>
    /// Reads values from a byte buffer in the order they were written.
    /// </summary>
    public class Reader
    {
        private readonly byte[] _buffer;
        private readonly int _offset;

        /// <summary>
        /// Bytes read so far.
        /// </summary>
        public int Position { get; private set; }
        /// <summary>
        /// Bytes in the buffer.
        /// </summary>
        public int Length { get; }
        /// <summary>
        /// Bytes left to read.
        /// </summary>
        public int Remaining => Length - Position;

        static Reader()
        {
            GenericReader<string>.Read = r => r.ReadString();
        }

        public Reader(ArraySegment<byte> segment)
        {
            _buffer = segment.Array;
            _offset = segment.Offset;
            Length = segment.Count;
        }

        /// <summary>
        /// Reads one byte.
        /// </summary>
        public byte ReadByte()
        {
            return Take(1)[0];
        }

        /// <summary>
        /// Reads a bool.
        /// </summary>
        public bool ReadBoolean()
        {
            return ReadByte() != 0;
        }

        /// <summary>
        /// Reads an int written with the same pack type.
        /// </summary>
        public int ReadInt32(AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                return BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            uint zigzag = (uint)ReadPacked();
            return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }

        /// <summary>
        /// Reads a uint written with the same pack type.
        /// </summary>
        public uint ReadUInt32(AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                return BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
            return (uint)ReadPacked();
        }

        /// <summary>
        /// Reads a long written with the same pack type.
        /// </summary>
        public long ReadInt64(AutoPackType packType = AutoPackType.Packed)
        {
            if (packType == AutoPackType.Unpacked)
                return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            ulong zigzag = ReadPacked();
            return (long)(zigzag >> 1) ^ -(long)(zigzag & 1);
        }

        /// <summary>
        /// Reads a float.
        /// </summary>
        public float ReadSingle(AutoPackType packType = AutoPackType.Unpacked)
        {
            return BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        }

        /// <summary>
        /// Reads a double.
        /// </summary>
        public double ReadDouble()
        {
            return BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
        }

        /// <summary>
        /// Reads a string; null when its length was written as -1.
        /// </summary>
        public string ReadString()
        {
            int count = ReadInt32();
            if (count < 0)
                return null;
            return Encoding.UTF8.GetString(Take(count));
        }

        /// <summary>
        /// Reads a Vector3.
        /// </summary>
        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        /// <summary>
        /// Reads an array written by WriteArray; null when its length was written as -1.
        /// </summary>
        public T[] ReadArrayAllocated<T>()
        {
            int count = ReadInt32();
            if (count < 0)
                return null;
            T[] result = new T[count];
            for (int i = 0; i < count; i++)
                result[i] = Read<T>();
            return result;
        }

        /// <summary>
        /// Reads a value with the reader registered for T.
        /// </summary>
        public T Read<T>()
        {
            Func<Reader, T> read = GenericReader<T>.Read;
            if (read == null)
                throw new InvalidOperationException($"No reader for {typeof(T).FullName}.");
            return read(this);
        }

        private ulong ReadPacked()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                    return value;
            }
            throw new InvalidDataException("Packed value is too long.");
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count > Remaining)
                throw new EndOfStreamException($"Cannot read {count} bytes; {Remaining} remain.");
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(_buffer, _offset + Position, count);
            Position += count;
            return span;
        }
    }
}

// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Storage.Streams part, the byte buffers
// it passes), with no real device. DataReader and DataWriter work on plain byte arrays.

using System;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataReader
    {
        private readonly byte[] data;
        private int pos;
        private DataReader(byte[] data) { this.data = data; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            var b = buffer as ByteBuffer;
            if (b == null) throw new ArgumentException("not a buffer of this stand-in", "buffer");
            return new DataReader(b.Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            if (data.Length - pos < value.Length) throw new InvalidOperationException("not enough bytes left");
            Array.Copy(data, pos, value, 0, value.Length);
            pos += value.Length;
        }
    }

    public sealed class DataWriter
    {
        private readonly List<byte> data = new List<byte>();

        public void WriteBytes(byte[] value) { data.AddRange(value); }

        public IBuffer DetachBuffer()
        {
            var b = new ByteBuffer(data.ToArray());
            data.Clear();
            return b;
        }
    }
}

// Only imported by the program; the namespace exists through Windows.Storage.Streams, this makes it explicit.
namespace Windows.Storage
{
    internal static class NamespacePlaceholder { }
}

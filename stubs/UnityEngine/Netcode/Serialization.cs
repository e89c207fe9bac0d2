// Stand-in for the Unity engine's networking packages (Netcode for GameObjects): INetworkSerializable
// and BufferSerializer, backed by a plain in-memory binary writer/reader.
using System;
using System.IO;
using System.Text;

namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter _impl;

        internal BufferSerializer(TReaderWriter impl) { _impl = impl; }

        public bool IsReader => _impl.IsReader;
        public bool IsWriter => _impl.IsWriter;

        MemoryReaderWriter Buffer => (MemoryReaderWriter)(object)_impl;

        public void SerializeValue(ref int value)
        {
            if (IsReader) value = Buffer.Reader.ReadInt32();
            else Buffer.Writer.Write(value);
        }

        public void SerializeValue(ref float value)
        {
            if (IsReader) value = Buffer.Reader.ReadSingle();
            else Buffer.Writer.Write(value);
        }

        public void SerializeValue(ref ulong value)
        {
            if (IsReader) value = Buffer.Reader.ReadUInt64();
            else Buffer.Writer.Write(value);
        }

        public void SerializeValue(ref bool value)
        {
            if (IsReader) value = Buffer.Reader.ReadBoolean();
            else Buffer.Writer.Write(value);
        }

        public void SerializeValue(ref string value)
        {
            if (IsReader)
            {
                bool present = Buffer.Reader.ReadBoolean();
                value = present ? Buffer.Reader.ReadString() : null;
            }
            else
            {
                Buffer.Writer.Write(value != null);
                if (value != null) Buffer.Writer.Write(value);
            }
        }
    }

    /// <summary>The in-memory reader or writer behind a BufferSerializer.</summary>
    internal sealed class MemoryReaderWriter : IReaderWriter
    {
        internal readonly BinaryWriter Writer;
        internal readonly BinaryReader Reader;

        internal MemoryReaderWriter(MemoryStream stream, bool reading)
        {
            if (reading) Reader = new BinaryReader(stream, Encoding.UTF8);
            else Writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        public bool IsReader => Reader != null;
        public bool IsWriter => Writer != null;
    }

    /// <summary>Turns an INetworkSerializable into bytes and back, as a message would carry it.</summary>
    internal static class NetworkSerialization
    {
        internal static byte[] Write<T>(T value) where T : INetworkSerializable
        {
            using (var stream = new MemoryStream())
            {
                var rw = new MemoryReaderWriter(stream, false);
                value.NetworkSerialize(new BufferSerializer<MemoryReaderWriter>(rw));
                rw.Writer.Flush();
                return stream.ToArray();
            }
        }

        internal static T Read<T>(byte[] data) where T : INetworkSerializable, new()
        {
            using (var stream = new MemoryStream(data))
            {
                T value = new T();
                value.NetworkSerialize(new BufferSerializer<MemoryReaderWriter>(new MemoryReaderWriter(stream, true)));
                return value;
            }
        }
    }
}

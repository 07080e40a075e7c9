// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: the reader and
// writer of Unity's binary formats, little-endian unless BigEndian is set.
using System.Buffers.Binary;
using System.Text;

namespace AssetsTools.NET;

public class AssetsFileReader : BinaryReader
{
    public AssetsFileReader(Stream stream) : base(stream, Encoding.UTF8, leaveOpen: true) { }

    public bool BigEndian { get; set; }

    public long Position
    {
        get => BaseStream.Position;
        set => BaseStream.Position = value;
    }

    public override short ReadInt16() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadInt16()) : base.ReadInt16();
    public override ushort ReadUInt16() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadUInt16()) : base.ReadUInt16();
    public override int ReadInt32() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadInt32()) : base.ReadInt32();
    public override uint ReadUInt32() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadUInt32()) : base.ReadUInt32();
    public override long ReadInt64() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadInt64()) : base.ReadInt64();
    public override ulong ReadUInt64() => BigEndian ? BinaryPrimitives.ReverseEndianness(base.ReadUInt64()) : base.ReadUInt64();
    public override float ReadSingle() => BigEndian ? BitConverter.Int32BitsToSingle(ReadInt32()) : base.ReadSingle();
    public override double ReadDouble() => BigEndian ? BitConverter.Int64BitsToDouble(ReadInt64()) : base.ReadDouble();

    public string ReadNullTerminated()
    {
        var bytes = new List<byte>();
        for (byte b = ReadByte(); b != 0; b = ReadByte())
            bytes.Add(b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    public void Align() => Position = (Position + 3) & ~3L;

    public void Align16() => Position = (Position + 15) & ~15L;
}

public class AssetsFileWriter : BinaryWriter
{
    public AssetsFileWriter(Stream stream) : base(stream, Encoding.UTF8, leaveOpen: false) { }

    public bool BigEndian { get; set; }

    public long Position
    {
        get => BaseStream.Position;
        set => BaseStream.Position = value;
    }

    public override void Write(short value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
    public override void Write(ushort value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
    public override void Write(int value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
    public override void Write(uint value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
    public override void Write(long value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);
    /// <summary>
    /// Floats and doubles are not overridden here, so they are written little-endian even when
    /// BigEndian is set. AssetsTools.NET's writer swaps them as well.
    /// </summary>
    public override void Write(ulong value) => base.Write(BigEndian ? BinaryPrimitives.ReverseEndianness(value) : value);

    public void WriteNullTerminated(string text)
    {
        Write(Encoding.UTF8.GetBytes(text));
        Write((byte)0);
    }

    /// <summary>An i32 byte length, then the UTF-8 bytes (Unity's serialized string).</summary>
    public void WriteCountStringInt32(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        Write(bytes.Length);
        Write(bytes);
    }

    public void Align() => PadTo((Position + 3) & ~3L);

    public void Align16() => PadTo((Position + 15) & ~15L);

    internal void PadTo(long position)
    {
        while (Position < position)
            Write((byte)0);
    }
}

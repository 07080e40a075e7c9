// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: UnityFS bundles,
// versions 6 to 8, read (blocks uncompressed, LZ4/LZ4HC or LZMA) and written uncompressed.
namespace AssetsTools.NET;

public class AssetBundleFile
{
    private byte[] _data = Array.Empty<byte>();

    public AssetBundleHeader Header { get; set; } = new();
    public AssetBundleBlockAndDirInfo BlockAndDirInfo { get; set; } = new();

    /// <summary>Reads the header and the block info, and unpacks every block into one data region.</summary>
    public void Read(AssetsFileReader reader)
    {
        reader.BigEndian = true;
        Header.Signature = reader.ReadNullTerminated();
        if (Header.Signature != "UnityFS")
            throw new NotSupportedException($"Unsupported bundle signature '{Header.Signature}': only UnityFS bundles are read.");
        Header.Version = reader.ReadUInt32();
        if (Header.Version < 6 || Header.Version > 8)
            throw new NotSupportedException($"Unsupported UnityFS bundle version {Header.Version} (supported: 6 to 8).");
        Header.GenerationVersion = reader.ReadNullTerminated();
        Header.EngineVersion = reader.ReadNullTerminated();
        var fsHeader = Header.FileStreamHeader;
        fsHeader.TotalFileSize = reader.ReadInt64();
        fsHeader.CompressedSize = reader.ReadUInt32();
        fsHeader.DecompressedSize = reader.ReadUInt32();
        fsHeader.Flags = (AssetBundleFSHeaderFlags)reader.ReadUInt32();
        if (Header.Version >= 7)
            reader.Align16();

        long dataStart = reader.Position;
        if (fsHeader.Flags.HasFlag(AssetBundleFSHeaderFlags.BlockAndDirAtEnd))
        {
            reader.Position = fsHeader.TotalFileSize - fsHeader.CompressedSize;
        }
        else
        {
            dataStart += fsHeader.CompressedSize;
            if (fsHeader.Flags.HasFlag(AssetBundleFSHeaderFlags.BlockInfoNeedPaddingAtStart))
                dataStart = (dataStart + 15) & ~15L;
        }
        byte[] info = Decompress(reader.ReadBytes((int)fsHeader.CompressedSize), (int)fsHeader.DecompressedSize, (int)fsHeader.Flags);
        BlockAndDirInfo.Read(new AssetsFileReader(new MemoryStream(info)) { BigEndian = true });

        // Every block is decompressed here while reading, so the entries can be read and written
        // at once. In AssetsTools.NET, Read leaves compressed blocks as they are, and Unpack must
        // be called before the entries can be read.
        reader.Position = dataStart;
        using var data = new MemoryStream();
        foreach (var block in BlockAndDirInfo.BlockInfos)
            data.Write(Decompress(reader.ReadBytes((int)block.CompressedSize), (int)block.DecompressedSize, block.Flags));
        _data = data.ToArray();
    }

    /// <summary>
    /// Writes the bundle at filePos with its entries in one uncompressed block; the block info,
    /// the entries' offsets and sizes and the total size are filled in here.
    /// </summary>
    public void Write(AssetsFileWriter writer, long filePos)
    {
        var entries = BlockAndDirInfo.DirectoryInfos;
        using var data = new MemoryStream();
        foreach (var entry in entries)
        {
            byte[] bytes = entry.NewData ?? _data.AsSpan((int)entry.Offset, (int)entry.DecompressedSize).ToArray();
            entry.Offset = data.Position;
            entry.DecompressedSize = bytes.Length;
            data.Write(bytes);
        }
        _data = data.ToArray();
        BlockAndDirInfo.BlockInfos = new List<AssetBundleBlockInfo> { new() { DecompressedSize = (uint)_data.Length, CompressedSize = (uint)_data.Length } };

        using var infoStream = new MemoryStream();
        using (var infoWriter = new AssetsFileWriter(infoStream) { BigEndian = true })
            BlockAndDirInfo.Write(infoWriter);
        byte[] info = infoStream.ToArray();

        var fsHeader = Header.FileStreamHeader;
        fsHeader.Flags &= ~AssetBundleFSHeaderFlags.CompressionMask;
        fsHeader.CompressedSize = fsHeader.DecompressedSize = (uint)info.Length;
        bool infoAtEnd = fsHeader.Flags.HasFlag(AssetBundleFSHeaderFlags.BlockAndDirAtEnd);

        // Bundle offsets are aligned from the bundle's first byte.
        void Align16() => writer.PadTo(filePos + ((writer.Position - filePos + 15) & ~15L));

        writer.Position = filePos;
        writer.BigEndian = true;
        writer.WriteNullTerminated(Header.Signature);
        writer.Write(Header.Version);
        writer.WriteNullTerminated(Header.GenerationVersion);
        writer.WriteNullTerminated(Header.EngineVersion);
        long totalSizePosition = writer.Position;
        writer.Write(0L);
        writer.Write(fsHeader.CompressedSize);
        writer.Write(fsHeader.DecompressedSize);
        writer.Write((uint)fsHeader.Flags);
        if (Header.Version >= 7)
            Align16();
        if (!infoAtEnd)
        {
            writer.Write(info);
            if (fsHeader.Flags.HasFlag(AssetBundleFSHeaderFlags.BlockInfoNeedPaddingAtStart))
                Align16();
        }
        writer.Write(_data);
        if (infoAtEnd)
            writer.Write(info);

        long end = writer.Position;
        fsHeader.TotalFileSize = end - filePos;
        writer.Position = totalSizePosition;
        writer.Write(fsHeader.TotalFileSize);
        writer.Position = end;
        writer.BigEndian = false;
    }

    internal Stream GetEntryStream(AssetBundleDirectoryInfo entry) =>
        new MemoryStream(_data, (int)entry.Offset, (int)entry.DecompressedSize, writable: false);

    private static byte[] Decompress(byte[] source, int decompressedSize, int flags) => (flags & 0x3F) switch
    {
        0 => source,
        1 => Decompression.Lzma(source, decompressedSize),
        2 or 3 => Decompression.Lz4(source, decompressedSize),
        var other => throw new NotSupportedException($"Unsupported bundle compression {other}."),
    };
}

public class AssetBundleHeader
{
    public string Signature { get; set; } = "";
    public uint Version { get; set; }
    public string GenerationVersion { get; set; } = "";
    public string EngineVersion { get; set; } = "";
    public AssetBundleFSHeader FileStreamHeader { get; set; } = new();
}

public class AssetBundleFSHeader
{
    public long TotalFileSize { get; set; }
    public uint CompressedSize { get; set; }
    public uint DecompressedSize { get; set; }
    public AssetBundleFSHeaderFlags Flags { get; set; }
}

[Flags]
public enum AssetBundleFSHeaderFlags : uint
{
    None = 0,
    CompressionMask = 0x3F,
    HasDirectoryInfo = 0x40,
    BlockAndDirAtEnd = 0x80,
    BlockInfoNeedPaddingAtStart = 0x200,
}

public class AssetBundleBlockAndDirInfo
{
    public Hash128 Hash { get; set; } = Hash128.NewBlankHash();
    public List<AssetBundleBlockInfo> BlockInfos { get; set; } = new();
    public List<AssetBundleDirectoryInfo> DirectoryInfos { get; set; } = new();

    internal void Read(AssetsFileReader reader)
    {
        Hash = new Hash128(reader.ReadBytes(16));
        BlockInfos = Enumerable.Range(0, reader.ReadInt32()).Select(_ => new AssetBundleBlockInfo
        {
            DecompressedSize = reader.ReadUInt32(),
            CompressedSize = reader.ReadUInt32(),
            Flags = reader.ReadUInt16(),
        }).ToList();
        DirectoryInfos = Enumerable.Range(0, reader.ReadInt32()).Select(_ => new AssetBundleDirectoryInfo
        {
            Offset = reader.ReadInt64(),
            DecompressedSize = reader.ReadInt64(),
            Flags = reader.ReadUInt32(),
            Name = reader.ReadNullTerminated(),
        }).ToList();
    }

    internal void Write(AssetsFileWriter writer)
    {
        writer.Write(Hash.data);
        writer.Write(BlockInfos.Count);
        foreach (var block in BlockInfos)
        {
            writer.Write(block.DecompressedSize);
            writer.Write(block.CompressedSize);
            writer.Write(block.Flags);
        }
        writer.Write(DirectoryInfos.Count);
        foreach (var entry in DirectoryInfos)
        {
            writer.Write(entry.Offset);
            writer.Write(entry.DecompressedSize);
            writer.Write(entry.Flags);
            writer.WriteNullTerminated(entry.Name);
        }
    }
}

public class AssetBundleBlockInfo
{
    public uint DecompressedSize { get; set; }
    public uint CompressedSize { get; set; }
    public ushort Flags { get; set; }
}

public class AssetBundleDirectoryInfo
{
    public long Offset { get; set; }
    public long DecompressedSize { get; set; }
    /// <summary>4 marks a serialized file.</summary>
    public uint Flags { get; set; }
    public string Name { get; set; } = "";
    internal byte[]? NewData { get; private set; }

    internal bool IsSerialized => (Flags & 4) != 0;

    public static AssetBundleDirectoryInfo Create(string name, bool isSerialized) => new() { Name = name, Flags = isSerialized ? 4u : 0u };

    public void SetNewData(byte[] data)
    {
        NewData = data;
        DecompressedSize = data.Length;
    }
}

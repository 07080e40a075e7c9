// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: a Unity serialized
// file (header, metadata, objects), format versions 17 to 22, read and written.
using AssetsTools.NET.Extra;

namespace AssetsTools.NET;

public class AssetsFile
{
    public AssetsFileHeader Header { get; set; } = new();
    public AssetsFileMetadata Metadata { get; set; } = new();
    public AssetsFileReader Reader { get; set; } = null!;

    public void Read(Stream stream)
    {
        Reader = new AssetsFileReader(stream);
        Header.Read(Reader);
        // This stub throws NotSupportedException for any serialized file format version outside 17
        // to 22, while AssetsTools.NET also reads older format versions.
        if (Header.Version < 17 || Header.Version > 22)
            throw new NotSupportedException($"Unsupported serialized file format version {Header.Version} (supported: 17 to 22).");
        Metadata.Read(Reader, Header.Version);
    }

    public List<AssetFileInfo> GetAssetsOfType(AssetClassID typeId) =>
        Metadata.AssetInfos.Where(info => info.TypeId == (int)typeId).ToList();

    public AssetFileInfo? GetAssetInfo(long pathId) => Metadata.AssetInfos.FirstOrDefault(info => info.PathId == pathId);

    /// <summary>
    /// Writes the whole file at filePos: objects sorted by PathID, each start 8-aligned, the data
    /// at 4096 at least and else on a 16-byte boundary; the header gets the final sizes.
    /// </summary>
    public void Write(AssetsFileWriter writer, long filePos)
    {
        var infos = Metadata.AssetInfos.OrderBy(info => info.PathId).ToList();
        var datas = infos.Select(info => info.NewData ?? ReadStoredBytes(info)).ToList();
        long offset = 0;
        for (int i = 0; i < infos.Count; i++)
        {
            offset = (offset + 7) & ~7L;
            infos[i].ByteOffset = offset;
            infos[i].ByteSize = (uint)datas[i].Length;
            offset += datas[i].Length;
        }
        Metadata.AssetInfos = infos;

        writer.Position = filePos;
        Header.Write(writer);
        long metadataStart = writer.Position;
        writer.BigEndian = Header.Endianness;
        Metadata.Write(writer, Header.Version);
        writer.BigEndian = false;
        Header.MetadataSize = (uint)(writer.Position - metadataStart);
        long dataOffset = writer.Position - filePos;
        Header.DataOffset = dataOffset < 4096 ? 4096 : (dataOffset + 15) & ~15L;
        for (int i = 0; i < infos.Count; i++)
        {
            writer.PadTo(filePos + Header.DataOffset + infos[i].ByteOffset);
            writer.Write(datas[i]);
        }
        writer.PadTo(filePos + Header.DataOffset);
        long end = writer.Position;
        Header.FileSize = end - filePos;
        writer.Position = filePos;
        Header.Write(writer);
        writer.Position = end;
    }

    internal byte[] ReadStoredBytes(AssetFileInfo info)
    {
        Reader.Position = info.GetAbsoluteByteOffset(this);
        return Reader.ReadBytes((int)info.ByteSize);
    }
}

public class AssetsFileHeader
{
    public uint MetadataSize { get; set; }
    public long FileSize { get; set; }
    public uint Version { get; set; }
    public long DataOffset { get; set; }
    /// <summary>True when everything after the header is big-endian.</summary>
    public bool Endianness { get; set; }

    public void Read(AssetsFileReader reader)
    {
        reader.BigEndian = true;
        MetadataSize = reader.ReadUInt32();
        FileSize = reader.ReadUInt32();
        Version = reader.ReadUInt32();
        DataOffset = reader.ReadUInt32();
        Endianness = reader.ReadBoolean();
        reader.ReadBytes(3);
        if (Version >= 22)
        {
            MetadataSize = reader.ReadUInt32();
            FileSize = reader.ReadInt64();
            DataOffset = reader.ReadInt64();
            reader.ReadInt64();
        }
        reader.BigEndian = Endianness;
    }

    public void Write(AssetsFileWriter writer)
    {
        bool bigEndian = writer.BigEndian;
        writer.BigEndian = true;
        bool wide = Version >= 22;
        writer.Write(wide ? 0u : MetadataSize);
        writer.Write(wide ? 0u : (uint)FileSize);
        writer.Write(Version);
        writer.Write(wide ? 0u : (uint)DataOffset);
        writer.Write(Endianness);
        writer.Write(new byte[3]);
        if (wide)
        {
            writer.Write(MetadataSize);
            writer.Write(FileSize);
            writer.Write(DataOffset);
            writer.Write(0L);
        }
        writer.BigEndian = bigEndian;
    }
}

public class AssetsFileMetadata
{
    public string UnityVersion { get; set; } = "";
    public uint TargetPlatform { get; set; }
    public bool TypeTreeEnabled { get; set; }
    public List<TypeTreeType> TypeTreeTypes { get; set; } = new();
    public List<AssetFileInfo> AssetInfos { get; set; } = new();
    public List<AssetPPtr> ScriptTypes { get; set; } = new();
    public List<AssetsFileExternal> Externals { get; set; } = new();
    public List<TypeTreeType> RefTypes { get; set; } = new();
    public string UserInformation { get; set; } = "";

    public void AddAssetInfo(AssetFileInfo info) => AssetInfos.Add(info);

    public void Read(AssetsFileReader reader, uint version)
    {
        UnityVersion = reader.ReadNullTerminated();
        TargetPlatform = reader.ReadUInt32();
        TypeTreeEnabled = reader.ReadBoolean();
        TypeTreeTypes = ReadList(reader, () => TypeTreeType.Read(reader, version, TypeTreeEnabled, false));
        AssetInfos = ReadList(reader, () => AssetFileInfo.Read(reader, version, TypeTreeTypes));
        ScriptTypes = ReadList(reader, () =>
        {
            int fileId = reader.ReadInt32();
            reader.Align();
            return new AssetPPtr(fileId, reader.ReadInt64());
        });
        Externals = ReadList(reader, () => AssetsFileExternal.Read(reader));
        RefTypes = version >= 20
            ? ReadList(reader, () => TypeTreeType.Read(reader, version, TypeTreeEnabled, true))
            : new List<TypeTreeType>();
        UserInformation = reader.ReadNullTerminated();
    }

    public void Write(AssetsFileWriter writer, uint version)
    {
        writer.WriteNullTerminated(UnityVersion);
        writer.Write(TargetPlatform);
        writer.Write(TypeTreeEnabled);
        writer.Write(TypeTreeTypes.Count);
        foreach (var type in TypeTreeTypes)
            type.Write(writer, version, TypeTreeEnabled);
        writer.Write(AssetInfos.Count);
        foreach (var info in AssetInfos)
            info.Write(writer, version);
        writer.Write(ScriptTypes.Count);
        foreach (var script in ScriptTypes)
        {
            writer.Write(script.FileId);
            writer.Align();
            writer.Write(script.PathId);
        }
        writer.Write(Externals.Count);
        foreach (var external in Externals)
            external.Write(writer);
        if (version >= 20)
        {
            writer.Write(RefTypes.Count);
            foreach (var type in RefTypes)
                type.Write(writer, version, TypeTreeEnabled);
        }
        writer.WriteNullTerminated(UserInformation);
    }

    private static List<T> ReadList<T>(AssetsFileReader reader, Func<T> readOne)
    {
        int count = reader.ReadInt32();
        var list = new List<T>(count);
        for (int i = 0; i < count; i++)
            list.Add(readOne());
        return list;
    }
}

public class AssetFileInfo
{
    public long PathId { get; set; }
    /// <summary>Relative to the header's data offset.</summary>
    public long ByteOffset { get; set; }
    public uint ByteSize { get; set; }
    /// <summary>Index into the metadata's type entries.</summary>
    public int TypeIndex { get; set; }
    /// <summary>The class id of the object's type entry.</summary>
    public int TypeId { get; set; }
    internal byte[]? NewData { get; private set; }

    public long GetAbsoluteByteOffset(AssetsFile file) => file.Header.DataOffset + ByteOffset;

    public void SetNewData(byte[] data)
    {
        NewData = data;
        ByteSize = (uint)data.Length;
    }

    /// <summary>
    /// A new object of a class that already has a type entry in the file (with that script index,
    /// none when null), else null. preferEditor has no effect: no class database is consulted.
    /// </summary>
    public static AssetFileInfo? Create(AssetsFile assetsFile, long pathId, int typeId, ushort? scriptIndex, bool preferEditor)
    {
        int typeIndex = assetsFile.Metadata.TypeTreeTypes.FindIndex(
            type => type.TypeId == typeId && type.ScriptTypeIndex == (scriptIndex ?? ushort.MaxValue));
        return typeIndex < 0 ? null : new AssetFileInfo { PathId = pathId, TypeId = typeId, TypeIndex = typeIndex };
    }

    internal static AssetFileInfo Read(AssetsFileReader reader, uint version, List<TypeTreeType> types)
    {
        reader.Align();
        var info = new AssetFileInfo
        {
            PathId = reader.ReadInt64(),
            ByteOffset = version >= 22 ? reader.ReadInt64() : reader.ReadUInt32(),
            ByteSize = reader.ReadUInt32(),
            TypeIndex = reader.ReadInt32(),
        };
        info.TypeId = types[info.TypeIndex].TypeId;
        return info;
    }

    internal void Write(AssetsFileWriter writer, uint version)
    {
        writer.Align();
        writer.Write(PathId);
        if (version >= 22)
            writer.Write(ByteOffset);
        else
            writer.Write((uint)ByteOffset);
        writer.Write(ByteSize);
        writer.Write(TypeIndex);
    }
}

public record AssetPPtr(int FileId, long PathId);

public class AssetsFileExternal
{
    public string VirtualAssetPathName { get; set; } = "";
    public byte[] Guid { get; set; } = new byte[16];
    public int Type { get; set; }
    public string PathName { get; set; } = "";

    internal static AssetsFileExternal Read(AssetsFileReader reader) => new()
    {
        VirtualAssetPathName = reader.ReadNullTerminated(),
        Guid = reader.ReadBytes(16),
        Type = reader.ReadInt32(),
        PathName = reader.ReadNullTerminated(),
    };

    internal void Write(AssetsFileWriter writer)
    {
        writer.WriteNullTerminated(VirtualAssetPathName);
        writer.Write(Guid);
        writer.Write(Type);
        writer.WriteNullTerminated(PathName);
    }
}

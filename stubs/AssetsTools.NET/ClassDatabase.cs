// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: classdata.tpk
// packages (file versions 1 and 2; uncompressed, LZ4 or LZMA) and the class database of one
// Unity version taken from them.
using System.Text.RegularExpressions;
using K4os.Compression.LZ4;
using SharpCompress.Compressors.LZMA;

namespace AssetsTools.NET;

public class ClassPackageFile
{
    private readonly Dictionary<int, List<(ulong Version, ClassDatabaseType? Type)>> _classes = new();
    private readonly List<ClassDatabaseTypeNode> _nodes = new();
    private readonly List<string> _strings = new();

    public static ClassPackageFile Read(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new AssetsFileReader(stream);
        if (new string(reader.ReadChars(4)) != "TPK*")
            throw new InvalidDataException($"'{path}' is not a class package (no TPK* signature).");
        byte fileVersion = reader.ReadByte();
        byte compression = reader.ReadByte();
        reader.ReadBytes(6);
        int compressedSize = reader.ReadInt32();
        int decompressedSize = reader.ReadInt32();
        if (fileVersion is not (1 or 2))
            throw new NotSupportedException($"Unsupported class package file version {fileVersion}.");
        byte[] body = compression switch
        {
            0 => reader.ReadBytes(compressedSize),
            1 => Decompression.Lz4(reader.ReadBytes(compressedSize), decompressedSize),
            2 => Decompression.Lzma(reader.ReadBytes(compressedSize), decompressedSize),
            _ => throw new NotSupportedException($"Unsupported class package compression {compression}."),
        };
        var package = new ClassPackageFile();
        package.ReadBody(new AssetsFileReader(new MemoryStream(body)), fileVersion);
        return package;
    }

    private void ReadBody(AssetsFileReader reader, byte fileVersion)
    {
        reader.ReadInt64();
        reader.ReadBytes(reader.ReadInt32() * 8);
        int classCount = reader.ReadInt32();
        var rootIndexes = new List<(ClassDatabaseType Type, int Editor, int Release)>();
        for (int i = 0; i < classCount; i++)
        {
            int classId = reader.ReadInt32();
            var entries = _classes[classId] = new();
            int entryCount = reader.ReadInt32();
            for (int j = 0; j < entryCount; j++)
            {
                ulong version = reader.ReadUInt64();
                ClassDatabaseType? type = null;
                if (reader.ReadByte() == 1)
                {
                    type = new ClassDatabaseType { ClassId = classId, Name = reader.ReadUInt16(), BaseName = reader.ReadUInt16() };
                    byte flags = reader.ReadByte();
                    int editor = (flags & 0x40) != 0 ? reader.ReadUInt16() : -1;
                    int release = (flags & 0x80) != 0 ? reader.ReadUInt16() : -1;
                    rootIndexes.Add((type, editor, release));
                }
                entries.Add((version, type));
            }
        }

        // The common string tables are not needed: node names are string indexes.
        if (fileVersion == 1)
        {
            reader.ReadBytes(reader.ReadInt32() * 9);
            reader.ReadBytes(reader.ReadInt32() * 2);
        }
        else
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                reader.ReadUInt64();
                reader.ReadBytes(reader.ReadInt32() * 4);
            }
        }

        int nodeCount = reader.ReadInt32();
        var childIndexes = new List<ushort[]>();
        for (int i = 0; i < nodeCount; i++)
        {
            _nodes.Add(new ClassDatabaseTypeNode
            {
                TypeName = reader.ReadUInt16(),
                FieldName = reader.ReadUInt16(),
                ByteSize = reader.ReadInt32(),
                Version = reader.ReadUInt16(),
                TypeFlags = reader.ReadByte(),
                MetaFlag = reader.ReadUInt32(),
            });
            childIndexes.Add(Enumerable.Range(0, reader.ReadUInt16()).Select(_ => reader.ReadUInt16()).ToArray());
        }
        for (int i = 0; i < nodeCount; i++)
            _nodes[i].Children = childIndexes[i].Select(index => _nodes[index]).ToList();
        foreach (var (type, editor, release) in rootIndexes)
        {
            type.EditorRootNode = editor < 0 ? null : _nodes[editor];
            type.ReleaseRootNode = release < 0 ? null : _nodes[release];
        }

        int stringCount = reader.ReadInt32();
        for (int i = 0; i < stringCount; i++)
            _strings.Add(reader.ReadString());
    }

    /// <summary>
    /// For each class, the last entry whose version is not newer than the given one; a class whose
    /// first entry is newer, or whose chosen entry has no type, is left out.
    /// </summary>
    public ClassDatabaseFile GetClassDatabase(string version)
    {
        ulong wanted = PackVersion(version);
        var database = new ClassDatabaseFile(_strings);
        foreach (var (classId, entries) in _classes)
        {
            var type = entries.LastOrDefault(entry => entry.Version <= wanted).Type;
            if (type is not null)
                database.Classes[classId] = type;
        }
        return database;
    }

    /// <summary>major &lt;&lt; 48 | minor &lt;&lt; 32 | patch &lt;&lt; 16 | kind &lt;&lt; 8 | number, e.g. 2019.4.31f1.</summary>
    private static ulong PackVersion(string version)
    {
        var match = Regex.Match(version, @"^(\d+)\.(\d+)\.(\d+)([abcfpx])(\d+)");
        if (!match.Success)
            throw new FormatException($"Unity version '{version}' is not of the form 2019.4.31f1.");
        ulong Part(int group) => ulong.Parse(match.Groups[group].Value);
        ulong kind = (ulong)"abcfpx".IndexOf(match.Groups[4].Value[0]);
        return Part(1) << 48 | Part(2) << 32 | Part(3) << 16 | kind << 8 | Part(5);
    }
}

public class ClassDatabaseFile
{
    private readonly List<string> _strings;

    internal ClassDatabaseFile(List<string> strings) => _strings = strings;

    internal Dictionary<int, ClassDatabaseType> Classes { get; } = new();

    public ClassDatabaseType? FindAssetClassByID(int id) => Classes.GetValueOrDefault(id);

    public string GetString(ushort index) => _strings[index];
}

public class ClassDatabaseType
{
    public int ClassId { get; set; }
    public ushort Name { get; set; }
    public ushort BaseName { get; set; }
    public ClassDatabaseTypeNode? EditorRootNode { get; set; }
    public ClassDatabaseTypeNode? ReleaseRootNode { get; set; }

    public ClassDatabaseTypeNode? GetPreferredNode(bool preferEditor) =>
        preferEditor ? EditorRootNode ?? ReleaseRootNode : ReleaseRootNode ?? EditorRootNode;
}

public class ClassDatabaseTypeNode
{
    public ushort TypeName { get; set; }
    public ushort FieldName { get; set; }
    public int ByteSize { get; set; }
    public ushort Version { get; set; }
    public byte TypeFlags { get; set; }
    public uint MetaFlag { get; set; }
    public List<ClassDatabaseTypeNode> Children { get; set; } = new();
}

internal static class Decompression
{
    /// <summary>One raw LZ4 block (no frame).</summary>
    public static byte[] Lz4(byte[] source, int decompressedSize)
    {
        var target = new byte[decompressedSize];
        if (LZ4Codec.Decode(source, 0, source.Length, target, 0, target.Length) != decompressedSize)
            throw new InvalidDataException("An LZ4 block did not decompress to its stated size.");
        return target;
    }

    /// <summary>5 bytes of LZMA properties, then the raw stream.</summary>
    public static byte[] Lzma(byte[] source, int decompressedSize)
    {
        using var lzma = new LzmaStream(source[..5], new MemoryStream(source, 5, source.Length - 5), source.Length - 5, decompressedSize);
        var target = new byte[decompressedSize];
        lzma.ReadExactly(target);
        return target;
    }
}

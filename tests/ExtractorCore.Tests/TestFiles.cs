/*
 * Builds the tests' input files in a temporary folder. The constructor writes a class package
 * first, because ClassDatabase reads it back and every writer below depends on it. Level supplies
 * the object list, and each object's bytes are hand-serialized by Obj, Str and PPtr in the field
 * order of the matching layout in Classes. That list goes either into a plain .assets file or into
 * a bundle. ApiTests ties one TestFiles and one ExtractorApi to each test instance and disposes
 * both afterwards.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Bundles;

namespace ExtractorCore.Tests;

/// <summary>
/// Makes the tests' inputs in a fresh folder: a small classdata.tpk (Material, Texture2D, Mesh,
/// Shader and AssetBundle layouts), and .assets files and bundles written through
/// ClassDatabaseTypeTree, AssetBundleBuilder and the AssetsTools.NET writer.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public const string UnityVersion = "2019.4.31f1";
    /// <summary>
    /// The field initializer runs before the constructor body, so Path can already use Dir when the
    /// package is written.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("extractorcore").FullName;
    public readonly string Tpk;

    // Upright 2x2 picture: top row red, green; bottom row blue, white at half alpha. Stored bottom row first.
    public static readonly byte[] Pixels = { 0, 0, 255, 255, 255, 255, 255, 128, 255, 0, 0, 255, 0, 255, 0, 255 };

    public TestFiles()
    {
        Tpk = Path("classdata.tpk");
        WriteTpk(Tpk);
    }

    public string Path(string name) => System.IO.Path.Combine(Dir, name);

    /// <summary>
    /// Deletes recursively, so output folders the API creates under Dir go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);

    /// <summary>The objects of a typical level: materials, meshes, a shader and textures.</summary>
    public static (long PathId, int ClassId, byte[] Data)[] Level(string resourcePath) =>
    [
        (2, 28, Texture("Checker", 4, Pixels)),
        (3, 28, Texture("Streamed", 4, [], 16, resourcePath)),
        (6, 28, Texture("Etc", 34, new byte[8])),
        (10, 21, RockMaterial),
        (11, 21, Obj(w => { Str(w, "Other Mat"); PPtr(w, 1, 99); w.Write(0); w.Write(0); w.Write(0); })),
        (20, 43, Mesh("Rock", "")),
        (21, 43, Mesh("Streamed Mesh", "archive:/CAB-gone/CAB-gone.resS")),
        (30, 48, Shader),
    ];

    /// <summary>
    /// typeTrees only sets TypeTreeEnabled; AddObjects adds the type entries either way.
    /// </summary>
    public string WriteAssets(string name, bool typeTrees = true, (long PathId, int ClassId, byte[] Data)[]? objects = null)
    {
        var file = new AssetsFile
        {
            Header = new AssetsFileHeader { Version = 21 },
            Metadata = new AssetsFileMetadata
            {
                UnityVersion = UnityVersion,
                TargetPlatform = 19,
                TypeTreeEnabled = typeTrees,
                Externals = { new AssetsFileExternal { PathName = "sharedassets1.assets" } },
            },
        };
        // By default the streamed texture's path is name plus ".resS": "level.assets" expects
        // "level.assets.resS" beside it.
        AddObjects(file, objects ?? Level(name + ".resS"));
        using var writer = new AssetsFileWriter(File.Create(Path(name)));
        file.Write(writer, 0);
        return Path(name);
    }

    /// <summary>A bundle of the level, made by the project's own AssetBundleBuilder.</summary>
    public string WriteBundle(string name)
    {
        var builder = AssetBundleBuilder.Create(UnityVersion, 21, 19, ClassDatabase());
        foreach (var (pathId, classId, data) in Level("archive:/CAB-test/CAB-test.resS"))
            builder.AddAsset(classId, pathId, data);
        builder.WriteToBundle(Path(name), UnityVersion, "CAB-test");
        return Path(name);
    }

    /// <summary>A bundle whose serialized file sits beside a CAB-test.resS entry holding resource.</summary>
    public string WriteBundleWithResource(string name, byte[] resource)
    {
        // The serialized file is first written to Dir as "CAB-test" and then read back as bytes,
        // so that name in Dir is taken by this call.
        string assets = WriteAssets("CAB-test", objects: Level("archive:/CAB-test/CAB-test.resS"));
        var bundle = new AssetBundleFile
        {
            Header = new AssetBundleHeader
            {
                Signature = "UnityFS",
                Version = 6,
                GenerationVersion = "5.x.x",
                EngineVersion = UnityVersion,
                FileStreamHeader = new AssetBundleFSHeader { Flags = AssetBundleFSHeaderFlags.HasDirectoryInfo },
            },
        };
        foreach (var (entryName, data) in new[] { ("CAB-test", File.ReadAllBytes(assets)), ("CAB-test.resS", resource) })
        {
            // The flag is true only for "CAB-test", which marks it as the serialized file; the
            // .resS entry is raw data.
            var entry = AssetBundleDirectoryInfo.Create(entryName, entryName == "CAB-test");
            entry.SetNewData(data);
            bundle.BlockAndDirInfo.DirectoryInfos.Add(entry);
        }
        using var writer = new AssetsFileWriter(File.Create(Path(name)));
        bundle.Write(writer, 0);
        return Path(name);
    }

    public ClassDatabaseFile ClassDatabase()
    {
        var manager = new AssetsManager();
        manager.LoadClassPackage(Tpk);
        return manager.LoadClassDatabaseFromPackage(UnityVersion);
    }

    /// <summary>
    /// Type trees are added first, one per distinct class id, so each object's class already has an
    /// entry in the file's type list when its info is created.
    /// </summary>
    private void AddObjects(AssetsFile file, (long PathId, int ClassId, byte[] Data)[] objects)
    {
        var database = ClassDatabase();
        foreach (int classId in objects.Select(o => o.ClassId).Distinct())
            file.Metadata.TypeTreeTypes.Add(ClassDatabaseTypeTree.Convert(database, classId));
        foreach (var (pathId, classId, data) in objects)
        {
            var info = AssetFileInfo.Create(file, pathId, classId, null, false)!;
            info.SetNewData(data);
            file.Metadata.AddAssetInfo(info);
        }
    }

    /// <summary>
    /// The width and height are both fixed at 2, whatever format or data is given. A streamed
    /// texture passes empty data, a start offset and a path. For example, (Texture "Streamed", 4,
    /// [], 16, path) writes offset 16 and size 16 (Pixels.Length), which points past 16 leading
    /// bytes in the resource to the 16 pixel bytes.
    /// </summary>
    public static byte[] Texture(string name, int format, byte[] data, uint streamOffset = 0, string streamPath = "") => Obj(w =>
    {
        Str(w, name);
        w.Write(2);
        w.Write(2);
        w.Write(format);
        w.Write(data.Length);
        w.Write(data);
        // The byte array is aligned to 4 bytes, as the array node's 0x4000 meta flag requires.
        w.Align();
        // Offset is UInt64 in the Texture2D layout, so it is widened; the size that follows is a
        // 4-byte int to match "unsigned int".
        w.Write((ulong)streamOffset);
        w.Write(streamPath == "" ? 0 : Pixels.Length);
        Str(w, streamPath);
    });

    /// <summary>
    /// Writes a zero offset and size, so only the path tells an inline mesh ("") from a streamed
    /// one.
    /// </summary>
    public static byte[] Mesh(string name, string streamPath) => Obj(w =>
    {
        Str(w, name);
        w.Write(0);
        w.Write(0);
        Str(w, streamPath);
    });

    /// <summary>
    /// Material 10's shader PPtr (file 0, path 30) names the Shader object in the same file.
    /// _MainTex names texture 2, and _BumpMap has path 0, a null reference. Each entry writes scale
    /// (s, s+1) and offset (o, o/2), so _BumpMap gets scale (2, 3) and offset (0.5, 0.25). Each
    /// count written before a map must equal the number of pairs that follow it.
    /// </summary>
    private static readonly byte[] RockMaterial = Obj(w =>
    {
        Str(w, "Rock_Mat");
        PPtr(w, 0, 30);
        w.Write(2);
        foreach (var (slot, texture, scale, offset) in new[] { ("_MainTex", 2L, 1f, 0f), ("_BumpMap", 0L, 2f, 0.5f) })
        {
            Str(w, slot);
            PPtr(w, 0, texture);
            w.Write(scale);
            w.Write(scale + 1);
            w.Write(offset);
            w.Write(offset / 2);
        }
        w.Write(1);
        Str(w, "_Glossiness");
        w.Write(0.5f);
        w.Write(1);
        Str(w, "_Color");
        foreach (float channel in new[] { 1f, 0.5f, 0.25f, 1f })
            w.Write(channel);
    });

    /// <summary>
    /// The name is written twice, once as m_Name and once as m_ParsedForm.m_Name, followed by a
    /// count and then each property's name and int type.
    /// </summary>
    private static readonly byte[] Shader = Obj(w =>
    {
        Str(w, "Custom/Test");
        Str(w, "Custom/Test");
        var props = new[] { ("_Color", 0), ("_MainTex", 4), ("_Glossiness", 3), ("_Count", 5), ("_Offset", 1) };
        w.Write(props.Length);
        foreach (var (name, kind) in props)
        {
            Str(w, name);
            w.Write(kind);
        }
    });

    /// <summary>
    /// The stream is read after the writer is disposed, which MemoryStream allows even once it is
    /// closed.
    /// </summary>
    private static byte[] Obj(Action<AssetsFileWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new AssetsFileWriter(stream))
            write(writer);
        return stream.ToArray();
    }

    private static void Str(AssetsFileWriter w, string text)
    {
        // The int32 length prefix and alignment match the String node: an array of chars with the
        // align flag.
        w.WriteCountStringInt32(text);
        w.Align();
    }

    private static void PPtr(AssetsFileWriter w, int fileId, long pathId)
    {
        w.Write(fileId);
        w.Write(pathId);
    }

    // ---- the class package: one layout per class, valid from version 0 on ----

    private record Node(string Type, string Name, int Size, byte Flags, uint Meta, Node[] Children);

    private static Node Leaf(string type, string name, int size) => new(type, name, size, 0, 0, []);
    private static Node Struct(string type, string name, params Node[] children) => new(type, name, -1, 0, 0, children);
    /// <summary>
    /// Every array node has flag 1 and meta 0x4000, an int "size" child and the element renamed
    /// "data"; the writers above call Align after each of them.
    /// </summary>
    private static Node Array(string type, string name, Node element) =>
        new(type, name, -1, 1, 0x4000, [Leaf("int", "size", 4), element with { Name = "data" }]);
    private static Node String(string name) => Struct("string", name, Array("Array", "Array", Leaf("char", "data", 1)));
    private static Node Vector(string name, Node element) => Struct("vector", name, Array("Array", "Array", element));
    private static Node Map(string name, Node second) => Struct("map", name, Array("Array", "Array", Struct("pair", "data", String("first"), second with { Name = "second" })));
    private static Node PPtrNode(string name) => Struct("PPtr<Object>", name, Leaf("int", "m_FileID", 4), Leaf("SInt64", "m_PathID", 8));
    private static Node Floats(string type, string name, params string[] fields) => Struct(type, name, fields.Select(f => Leaf("float", f, 4)).ToArray());
    private static Node AssetInfo(string name) => Struct("AssetInfo", name, Leaf("int", "preloadIndex", 4), Leaf("int", "preloadSize", 4), PPtrNode("asset"));

    /// <summary>
    /// One root per class id, and each field order must match the byte writers above. Texture2D's
    /// stream offset is UInt64 but Mesh's is "unsigned int", so Texture and Mesh write them
    /// differently.
    /// </summary>
    private static readonly (int ClassId, Node Root)[] Classes =
    [
        (21, Struct("Material", "Base", String("m_Name"), PPtrNode("m_Shader"), Struct("UnityPropertySheet", "m_SavedProperties",
            Map("m_TexEnvs", Struct("UnityTexEnv", "", PPtrNode("m_Texture"), Floats("Vector2f", "m_Scale", "x", "y"), Floats("Vector2f", "m_Offset", "x", "y"))),
            Map("m_Floats", Leaf("float", "", 4)),
            Map("m_Colors", Floats("ColorRGBA", "", "r", "g", "b", "a"))))),
        (28, Struct("Texture2D", "Base", String("m_Name"), Leaf("int", "m_Width", 4), Leaf("int", "m_Height", 4), Leaf("int", "m_TextureFormat", 4),
            Array("TypelessData", "image data", Leaf("UInt8", "data", 1)),
            Struct("StreamingInfo", "m_StreamData", Leaf("UInt64", "offset", 8), Leaf("unsigned int", "size", 4), String("path")))),
        (43, Struct("Mesh", "Base", String("m_Name"),
            Struct("StreamingInfo", "m_StreamData", Leaf("unsigned int", "offset", 4), Leaf("unsigned int", "size", 4), String("path")))),
        (48, Struct("Shader", "Base", String("m_Name"), Struct("SerializedShader", "m_ParsedForm", String("m_Name"),
            Struct("SerializedProperties", "m_PropInfo", Vector("m_Props", Struct("SerializedProperty", "", String("m_Name"), Leaf("int", "m_Type", 4))))))),
        (142, Struct("AssetBundle", "Base", String("m_Name"), Vector("m_PreloadTable", PPtrNode("")), Map("m_Container", AssetInfo("")),
            AssetInfo("m_MainAsset"), Leaf("unsigned int", "m_RuntimeCompatibility", 4), String("m_AssetBundleName"), Vector("m_Dependencies", String("")),
            new Node("bool", "m_IsStreamedSceneAssetBundle", 1, 0, 0x4000, []), Leaf("int", "m_ExplicitDataLayout", 4), Leaf("int", "m_PathFlags", 4),
            Map("m_SceneHashes", String("")))),
    ];

    /// <summary>Writes the package (file version 2, uncompressed) in the classdata.tpk layout.</summary>
    private static void WriteTpk(string path)
    {
        var strings = new List<string>();
        var nodes = new List<Node>();
        // Indices are positions in the first-seen order, so a string repeated across nodes is
        // stored once.
        ushort StringIndex(string s)
        {
            if (!strings.Contains(s)) strings.Add(s);
            return (ushort)strings.IndexOf(s);
        }
        // Appends without deduplication, so a Node used twice gets two indices and is written
        // twice.
        ushort Add(Node node)
        {
            nodes.Add(node);
            return (ushort)(nodes.Count - 1);
        }

        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        w.Write(0L);
        w.Write(1);
        w.Write(0UL);
        w.Write(Classes.Length);
        // Roots are added before any child, so class i's root gets node index i.
        var roots = Classes.Select(c => Add(c.Root)).ToArray();
        for (int i = 0; i < Classes.Length; i++)
        {
            w.Write(Classes[i].ClassId);
            w.Write(1);
            w.Write(0UL);
            w.Write((byte)1);
            w.Write(StringIndex(Classes[i].Root.Type));
            w.Write(StringIndex(""));
            w.Write((byte)0x80);
            w.Write(roots[i]);
        }
        w.Write(0);
        var nodeBytes = new MemoryStream();
        var n = new BinaryWriter(nodeBytes);
        // nodes.Count is read again on each pass and Add grows the list, so children are numbered
        // and written breadth-first. With five roots (0–4), the first root's children take indices
        // 5 onward and are written after every root.
        for (int i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            // Strings first seen here still join the table, which is why the string table is
            // written only after this loop.
            n.Write(StringIndex(node.Type));
            n.Write(StringIndex(node.Name));
            n.Write(node.Size);
            n.Write((ushort)1);
            n.Write(node.Flags);
            n.Write(node.Meta);
            n.Write((ushort)node.Children.Length);
            foreach (var child in node.Children)
                n.Write(Add(child));
        }
        // The node bytes are buffered separately because the count must come before them and is
        // only known once the loop ends.
        w.Write(nodes.Count);
        w.Write(nodeBytes.ToArray());
        w.Write(strings.Count);
        foreach (string s in strings)
            w.Write(s);

        using var file = new BinaryWriter(File.Create(path));
        file.Write("TPK*"u8);
        file.Write(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 });
        // The body is stored uncompressed, so both size fields hold the same length.
        file.Write((int)body.Length);
        file.Write((int)body.Length);
        file.Write(body.ToArray());
    }
}

/// <summary>A fresh folder of inputs and a fresh ExtractorApi for each test.</summary>
public abstract class ApiTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder and API.
    /// </summary>
    protected readonly TestFiles _files = new();
    protected readonly ExtractorApi _api = new();

    public void Dispose()
    {
        // The API is disposed before the folder is deleted.
        _api.Dispose();
        _files.Dispose();
    }
}

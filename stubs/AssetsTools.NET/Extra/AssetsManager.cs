// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: the manager that
// opens serialized files and bundles, holds the class package, and reads objects' value trees.
namespace AssetsTools.NET.Extra;

public enum AssetClassID
{
    Material = 21,
    Texture2D = 28,
    Mesh = 43,
    Shader = 48,
}

public class AssetsFileInstance
{
    public AssetsFileInstance(AssetsFile file, string path)
    {
        this.file = file;
        this.path = path;
    }

    public AssetsFile file;
    /// <summary>The file's full path; for a bundle entry, the bundle's path joined with the entry name.</summary>
    public string path;
}

public class BundleFileInstance
{
    public BundleFileInstance(AssetBundleFile file, string path)
    {
        this.file = file;
        this.path = path;
    }

    public AssetBundleFile file;
    public string path;

    /// <summary>The bundle entry of that name, e.g. a CAB-….resS resource.</summary>
    internal AssetBundleDirectoryInfo? GetEntry(string name) =>
        file.BlockAndDirInfo.DirectoryInfos.FirstOrDefault(entry => entry.Name == name);
}

public class AssetsManager
{
    private readonly List<AssetsFileInstance> _files = new();
    private readonly List<BundleFileInstance> _bundles = new();

    private ClassPackageFile? _classPackage;

    public ClassDatabaseFile? ClassDatabase { get; private set; }

    public ClassPackageFile LoadClassPackage(string path) => _classPackage = ClassPackageFile.Read(path);

    public ClassDatabaseFile LoadClassDatabaseFromPackage(string version) =>
        ClassDatabase = (_classPackage ?? throw new InvalidOperationException("No class package is loaded.")).GetClassDatabase(version);

    /// <summary>Dependencies are never loaded: loadDeps has no effect.</summary>
    public AssetsFileInstance LoadAssetsFile(Stream stream, string path, bool loadDeps = false)
    {
        var file = new AssetsFile();
        file.Read(stream);
        var instance = new AssetsFileInstance(file, Path.GetFullPath(path));
        _files.Add(instance);
        return instance;
    }

    /// <summary>The blocks are always unpacked, whatever unload says, so the entries can be read.</summary>
    public BundleFileInstance LoadBundleFile(Stream stream, string path, bool unload = true)
    {
        var bundle = new AssetBundleFile();
        bundle.Read(new AssetsFileReader(stream));
        var instance = new BundleFileInstance(bundle, Path.GetFullPath(path));
        _bundles.Add(instance);
        return instance;
    }

    /// <summary>The index-th serialized-file entry of the bundle. Dependencies are never loaded.</summary>
    public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bundle, int index, bool loadDeps = false)
    {
        var entry = bundle.file.BlockAndDirInfo.DirectoryInfos.Where(info => info.IsSerialized).ElementAtOrDefault(index)
            ?? throw new ArgumentOutOfRangeException(nameof(index), $"The bundle has no serialized file entry {index}.");
        var file = new AssetsFile();
        file.Read(bundle.file.GetEntryStream(entry));
        var instance = new AssetsFileInstance(file, Path.Combine(bundle.path, entry.Name));
        _files.Add(instance);
        return instance;
    }

    public void UnloadAssetsFile(AssetsFileInstance fileInst) => _files.Remove(fileInst);

    public void UnloadBundleFile(BundleFileInstance bundleInst) => _bundles.Remove(bundleInst);

    public void UnloadAll(bool unloadClassData = false)
    {
        _files.Clear();
        _bundles.Clear();
        if (unloadClassData)
        {
            _classPackage = null;
            ClassDatabase = null;
        }
    }

    /// <summary>
    /// The object's value tree, laid out by the file's embedded type tree, else by the loaded class
    /// database; with neither it throws.
    /// </summary>
    public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
    {
        var file = inst.file;
        var template = new AssetTypeTemplateField();
        var type = file.Metadata.TypeTreeTypes[info.TypeIndex];
        if (file.Metadata.TypeTreeEnabled && type.TypeBlob.Nodes.Count > 0)
            template.FromTypeTree(type);
        else if (ClassDatabase is null)
            throw new InvalidOperationException($"The file has no type tree for class {info.TypeId} and no class database is loaded.");
        else
            template.FromClassDatabase(ClassDatabase, ClassDatabase.FindAssetClassByID(info.TypeId)
                ?? throw new InvalidOperationException($"The class database has no class {info.TypeId}."));

        byte[] bytes = file.ReadStoredBytes(info);
        return template.MakeValue(new AssetsFileReader(new MemoryStream(bytes)) { BigEndian = file.Header.Endianness });
    }
}

using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Protocol;
using Xunit;

namespace ExtractorCore.Tests;

public class BundleTests : ApiTests
{
    [Fact]
    public void ReadJobs_OnABundle_GiveWhatTheyGiveOnAnAssetsFile()
    {
        string bundle = _files.WriteBundle("level.bundle");

        Assert.Equal(new[] { "Rock", "Streamed Mesh" }, _api.ListAssets(bundle, AssetClassID.Mesh).Select(r => r.Name));
        var material = _api.ReadMaterial(bundle, 10);
        Assert.Equal(("Rock_Mat", 30L, 2), (material.Name, material.ShaderPathId, material.TexEnvs.Count));
        Assert.Equal(4, _api.ReadShader(bundle, 30).Properties.Count);
        var inspected = _api.Inspect(bundle, _files.Path("out"));
        Assert.Equal(("2019.4.31f1", 2, 2), (inspected.UnityVersion, inspected.Materials.Count, inspected.Meshes.Count));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ExportMeshBundle_WritesABundleThatReadsBack(bool fromBundle)
    {
        string source = fromBundle ? _files.WriteBundle("level.bundle") : _files.WriteAssets("level.assets");
        string output = _files.Path("rock.bundle");
        _api.LoadClassDataPackage(_files.Tpk);

        var result = _api.ExportMeshBundle(source, 20, output);

        Assert.True(result.Success, result.Error);
        Assert.Equal((output, "assets/rock.mesh"), (result.BundlePath, result.ContainerPath));
        Assert.StartsWith("CAB-", result.CabName);
        var mesh = _api.ReadMesh(output, 20);
        Assert.Equal(("Rock", 20, AssetStatus.Ok), (mesh.Name, mesh.RawByteSize, mesh.Status));
        var container = _api.ListAssets(output, (AssetClassID)142).Single();
        Assert.Equal((1L, "rock"), (container.PathId, container.Name));

        var manager = new AssetsManager();
        using var stream = File.OpenRead(output);
        var file = manager.LoadAssetsFileFromBundle(manager.LoadBundleFile(stream, output, unload: true), 0, loadDeps: false);
        var entry = manager.GetBaseField(file, file.file.GetAssetInfo(1)!)["m_Container"]["Array"].Children.Single();
        Assert.Equal(("assets/rock.mesh", 20L), (entry["first"].AsString, entry["second"]["asset"]["m_PathID"].AsLong));
    }

    [Theory]
    [InlineData(20, false, "No class database loaded")]
    [InlineData(99, true, "No asset with PathID 99")]
    [InlineData(10, true, "Asset at PathID 10 is not a Mesh (TypeId=21).")]
    [InlineData(21, true, "Mesh vertex/index data is streamed externally")]
    [InlineData(1, true, "Failed to build the donor bundle: PathID 1 is reserved")]
    public void ExportMeshBundle_RefusesWithItsOwnMessage(long pathId, bool withClassData, string message)
    {
        var objects = TestFiles.Level("").Append((1L, 43, TestFiles.Mesh("One", ""))).ToArray();
        string source = _files.WriteAssets("level.assets", objects: objects);
        if (withClassData)
            _api.LoadClassDataPackage(_files.Tpk);

        var result = _api.ExportMeshBundle(source, pathId, _files.Path("rock.bundle"));

        Assert.False(result.Success);
        Assert.StartsWith(message, result.Error);
        Assert.False(File.Exists(_files.Path("rock.bundle")));
    }
}

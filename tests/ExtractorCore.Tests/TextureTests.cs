/*
 * Checks how ExtractorApi turns texture objects into PNG files and which status it reports for
 * inline, streamed, missing and undecodable pixel data. Inputs come from TestFiles. Decoded PNGs
 * are read back with StbImageSharp and compared top row first.
 */
using ExtractorCore.Protocol;
using StbImageSharp;
using Xunit;

namespace ExtractorCore.Tests;

public class TextureTests : ApiTests
{
    /// <summary>
    /// TestFiles.Pixels reordered top row first, which is the row order a correct upright PNG
    /// decodes to.
    /// </summary>
    private static readonly byte[] Upright = { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 255, 255, 255, 128 };

    private static byte[] PngPixels(string path) =>
        ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha).Data;

    [Fact]
    public void ReadTexture2D_WritesAnUprightPng()
    {
        var texture = _api.ReadTexture2D(_files.WriteAssets("level.assets"), 2, _files.Path("out"));

        Assert.Equal(("Checker", 2, 2, "RGBA32", AssetStatus.Ok), (texture.Name, texture.Width, texture.Height, texture.Format, texture.Status));
        Assert.Equal(_files.Path("out/2_Checker.png"), texture.DecodedPngPath);
        Assert.Equal(Upright, PngPixels(texture.DecodedPngPath!));
    }

    [Fact]
    public void Inspect_DecodesEveryTextureBesideMaterialsAndMeshes()
    {
        string path = _files.WriteAssets("level.assets");
        // 16 zero bytes and then the pixels, so "Streamed" (offset 16, size 16) reads exactly
        // Pixels.
        File.WriteAllBytes(path + ".resS", new byte[16].Concat(TestFiles.Pixels).ToArray());
        var progress = new List<string>();

        var result = _api.Inspect(path, _files.Path("out"), new SyncProgress(progress.Add));

        Assert.Equal(new[] { AssetStatus.Ok, AssetStatus.Ok, AssetStatus.DecodeError }, result.Textures.Select(t => t.Status));
        Assert.Equal(Upright, PngPixels(result.Textures[1].DecodedPngPath!));
        // Materials are path ids 10 and 11, and meshes are 20 and 21, including the mesh whose
        // resource is gone.
        Assert.Equal((2, 2), (result.Materials.Count, result.Meshes.Count));
        Assert.Equal(new[] { "Texture 1/3: Checker -> Ok", "Texture 2/3: Streamed -> Ok", "Texture 3/3: Etc -> DecodeError" },
            progress.Where(p => p.StartsWith("Texture")));
    }

    [Fact]
    public void StreamedPixels_ComeFromTheBundlesResourceEntry()
    {
        // Same 16-byte padding as the loose .resS case, but inside the bundle's CAB-test.resS
        // entry.
        string bundle = _files.WriteBundleWithResource("level.bundle", new byte[16].Concat(TestFiles.Pixels).ToArray());

        var texture = _api.ReadTexture2D(bundle, 3, _files.Path("out"));

        Assert.Equal(AssetStatus.Ok, texture.Status);
        Assert.Equal(Upright, PngPixels(texture.DecodedPngPath!));
    }

    [Fact]
    public void StreamedPixels_WithoutTheResourceFile_AreMissingStreamData()
    {
        // No .resS file is written beside the assets, so the streamed lookup fails.
        var texture = _api.ReadTexture2D(_files.WriteAssets("level.assets"), 3, _files.Path("out"));

        Assert.Equal(AssetStatus.MissingStreamData, texture.Status);
        Assert.Equal("Streamed texture data not found (expected at 'level.assets.resS').", texture.Error);
    }

    [Fact]
    public void UndecodableFormat_IsDecodeErrorAndLeavesNoPng()
    {
        var texture = _api.ReadTexture2D(_files.WriteAssets("level.assets"), 6, _files.Path("out"));

        Assert.Equal(("ETC_RGB4", AssetStatus.DecodeError), (texture.Format, texture.Status));
        // The "Etc" texture holds 8 zero bytes; the out folder must hold no file at all
        // afterwards.
        Assert.Empty(Directory.GetFiles(_files.Path("out")));
    }

    /// <summary>
    /// Calls the handler at once on the reporting thread, unlike Progress&lt;T&gt;, so the list is
    /// complete and in order when Inspect returns.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}

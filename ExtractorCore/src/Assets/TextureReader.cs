/*
 * Decodes one texture asset into a PNG file in outDir and returns the texture's name, size, format
 * and status. After resolving the type tree, it locates the pixel data, which can be stored
 * inline, in the containing bundle or in a streamed resource file, and then writes the PNG.
 * Missing pixel data, a decoder failure and any exception are recorded on the result. When
 * decoding fails, the partly written file is deleted.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using AssetsTools.NET.Texture;
using ExtractorCore.Protocol;

namespace ExtractorCore.Assets;

public static class TextureReader
{
    public static TextureAssetInfo Read(AssetsManager manager, AssetsFileInstance fileInst,
        BundleFileInstance? bundleInst, AssetFileInfo info, string outDir)
    {
        var result = new TextureAssetInfo { PathId = info.PathId };

        try
        {
            if (!TypeInfoResolution.TryGetBaseField(manager, fileInst, info,
                    out AssetTypeValueField baseField, out string? missingTypeInfoError))
            {
                result.Status = AssetStatus.MissingTypeInfo;
                result.Error = missingTypeInfoError;
                return result;
            }

            TextureFile texFile = TextureFile.ReadTextureFile(baseField);

            result.Name = texFile.m_Name;
            result.Width = texFile.m_Width;
            result.Height = texFile.m_Height;
            result.Format = ((TextureFormat)texFile.m_TextureFormat).ToString();

            byte[]? pictureData = ResolvePictureData(texFile, fileInst, bundleInst);
            // A null or empty buffer is treated the same way, and the message says whether
            // streaming info existed at all.
            if (pictureData is null || pictureData.Length == 0)
            {
                result.Status = AssetStatus.MissingStreamData;
                result.Error = string.IsNullOrEmpty(texFile.m_StreamData.path)
                    ? "Texture has no picture data and no streaming info."
                    : $"Streamed texture data not found (expected at '{texFile.m_StreamData.path}').";
                return result;
            }

            // Prefixing the PathId keeps file names distinct when textures share a name, and
            // invalid characters are replaced; for example, PathId 42 named "a/b" becomes
            // "42_a_b.png".
            string safeBase = SafeFileName(FormattableString.Invariant($"{info.PathId}_{texFile.m_Name}"));
            string pngPath = Path.Combine(outDir, $"{safeBase}.png");

            bool decoded;
            // The using block closes the stream before the failure check, so the file can be
            // deleted if decoding fails.
            using (FileStream fs = File.Create(pngPath))
            {
                decoded = texFile.DecodeTextureImage(pictureData, fs, ImageExportType.Png, 100);
            }

            if (!decoded)
            {
                result.Status = AssetStatus.DecodeError;
                result.Error = $"Decoder returned failure for format '{result.Format}'.";
                TryDelete(pngPath);
                return result;
            }

            result.Status = AssetStatus.Ok;
            // Only a successful decode gets an absolute PNG path.
            result.DecodedPngPath = Path.GetFullPath(pngPath);
            return result;
        }
        catch (Exception e)
        {
            result.Status = AssetStatus.DecodeError;
            result.Error = e.ToString();
            return result;
        }
    }

    private static byte[]? ResolvePictureData(TextureFile texFile, AssetsFileInstance fileInst,
        BundleFileInstance? bundleInst)
    {
        // An empty stream path means the pixels are stored inline.
        if (string.IsNullOrEmpty(texFile.m_StreamData.path))
        {
            return texFile.pictureData;
        }

        // The bundle is tried first, then the lookup relative to the file; an empty result from
        // that lookup falls back to whatever pictureData already holds.
        if (bundleInst is not null && texFile.SetPictureDataFromBundle(bundleInst))
        {
            return texFile.pictureData;
        }

        byte[] streamed = texFile.FillPictureData(fileInst);
        return streamed is { Length: > 0 } ? streamed : texFile.pictureData;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    private static string SafeFileName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }
}

/*
 * Reads an asset's raw bytes by moving the file's shared reader to the asset's absolute offset and
 * reading ByteSize bytes.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace ExtractorCore.Assets;

public static class RawAssetBytes
{
    public static byte[] Read(AssetsFileInstance fileInst, AssetFileInfo info)
    {
        AssetsFileReader reader = fileInst.file.Reader;
        reader.Position = info.GetAbsoluteByteOffset(fileInst.file);
        return reader.ReadBytes((int)info.ByteSize);
    }
}

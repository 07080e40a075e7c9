// Stands in for AssetsTools.NET.Texture, which the NuGet registry here does not serve: a
// Texture2D's fields, its pixels (inline, from a bundle's .resS entry or from a .resS file on
// disk) and their decoding to an upright PNG.
using System.Runtime.InteropServices;
using AssetsTools.NET.Extra;
using BCnEncoder.Decoder;
using BCnEncoder.Shared;
using StbImageWriteSharp;

namespace AssetsTools.NET.Texture;

public enum TextureFormat
{
    Alpha8 = 1,
    ARGB4444 = 2,
    RGB24 = 3,
    RGBA32 = 4,
    ARGB32 = 5,
    RGB565 = 7,
    R16 = 9,
    DXT1 = 10,
    DXT5 = 12,
    RGBA4444 = 13,
    BGRA32 = 14,
    BC6H = 24,
    BC7 = 25,
    BC4 = 26,
    BC5 = 27,
    ETC_RGB4 = 34,
    RG16 = 62,
    R8 = 63,
}

public enum ImageExportType
{
    Png,
}

public class TextureFile
{
    public string m_Name = "";
    public int m_Width;
    public int m_Height;
    public int m_TextureFormat;
    public StreamingInfo m_StreamData = new();
    /// <summary>The pixels: `image data`, or those taken from the streamed resource.</summary>
    public byte[] pictureData = Array.Empty<byte>();

    public class StreamingInfo
    {
        public ulong offset;
        public uint size;
        public string path = "";
    }

    public static TextureFile ReadTextureFile(AssetTypeValueField baseField)
    {
        var texture = new TextureFile
        {
            m_Name = baseField["m_Name"].AsString,
            m_Width = baseField["m_Width"].AsInt,
            m_Height = baseField["m_Height"].AsInt,
            m_TextureFormat = baseField["m_TextureFormat"].AsInt,
            pictureData = baseField["image data"].AsByteArray,
        };
        var streamData = baseField["m_StreamData"];
        if (!streamData.IsDummy)
        {
            texture.m_StreamData.offset = (ulong)streamData["offset"].AsLong;
            texture.m_StreamData.size = (uint)streamData["size"].AsLong;
            texture.m_StreamData.path = streamData["path"].AsString;
        }
        return texture;
    }

    /// <summary>Takes the pixels from the bundle entry that m_StreamData.path names; false when there is none.</summary>
    public bool SetPictureDataFromBundle(BundleFileInstance bundle)
    {
        var entry = bundle.GetEntry(Path.GetFileName(m_StreamData.path));
        if (entry is null)
            return false;
        using var stream = bundle.file.GetEntryStream(entry);
        pictureData = ReadStreamed(stream);
        return true;
    }

    /// <summary>Takes the pixels from the resource file beside the serialized file; empty when it does not exist.</summary>
    public byte[] FillPictureData(AssetsFileInstance fileInst)
    {
        string resourcePath = Path.Combine(Path.GetDirectoryName(fileInst.path) ?? "", Path.GetFileName(m_StreamData.path));
        if (!File.Exists(resourcePath))
            return Array.Empty<byte>();
        using var stream = File.OpenRead(resourcePath);
        return pictureData = ReadStreamed(stream);
    }

    private byte[] ReadStreamed(Stream stream)
    {
        stream.Position = (long)m_StreamData.offset;
        var bytes = new byte[m_StreamData.size];
        return bytes[..stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false)];
    }

    /// <summary>
    /// Decodes the first mip level and writes it as an upright PNG; false for a format it does not
    /// decode or data too short for the size.
    /// </summary>
    public bool DecodeTextureImage(byte[] data, Stream outputStream, ImageExportType exportType, int quality)
    {
        byte[]? rgba = DecodeRgba(data);
        if (rgba is null)
            return false;
        // Rows are stored bottom row first.
        int stride = m_Width * 4;
        var upright = new byte[rgba.Length];
        for (int y = 0; y < m_Height; y++)
            Array.Copy(rgba, y * stride, upright, (m_Height - 1 - y) * stride, stride);
        new ImageWriter().WritePng(upright, m_Width, m_Height, ColorComponents.RedGreenBlueAlpha, outputStream);
        return true;
    }

    private byte[]? DecodeRgba(byte[] data) => (TextureFormat)m_TextureFormat switch
    {
        TextureFormat.Alpha8 => Unpack(data, 1, -1, -1, -1, 0),
        TextureFormat.R8 => Unpack(data, 1, 0, 0, 0, -1),
        TextureFormat.RGB24 => Unpack(data, 3, 0, 1, 2, -1),
        TextureFormat.RGBA32 => Unpack(data, 4, 0, 1, 2, 3),
        TextureFormat.ARGB32 => Unpack(data, 4, 1, 2, 3, 0),
        TextureFormat.BGRA32 => Unpack(data, 4, 2, 1, 0, 3),
        TextureFormat.DXT1 => DecodeBlocks(data, CompressionFormat.Bc1, 8),
        TextureFormat.DXT5 => DecodeBlocks(data, CompressionFormat.Bc3, 16),
        TextureFormat.BC4 => DecodeBlocks(data, CompressionFormat.Bc4, 8),
        TextureFormat.BC5 => DecodeBlocks(data, CompressionFormat.Bc5, 16),
        TextureFormat.BC7 => DecodeBlocks(data, CompressionFormat.Bc7, 16),
        _ => null,
    };

    /// <summary>Each output channel copies the source byte at that index of a pixel; -1 gives 255.</summary>
    private byte[]? Unpack(byte[] data, int bytesPerPixel, int r, int g, int b, int a)
    {
        int pixels = m_Width * m_Height;
        if (data.Length < pixels * bytesPerPixel)
            return null;
        var rgba = new byte[pixels * 4];
        int[] channels = { r, g, b, a };
        for (int i = 0; i < pixels; i++)
            for (int c = 0; c < 4; c++)
                rgba[i * 4 + c] = channels[c] < 0 ? (byte)255 : data[i * bytesPerPixel + channels[c]];
        return rgba;
    }

    private byte[]? DecodeBlocks(byte[] data, CompressionFormat format, int blockSize)
    {
        if (data.Length < (m_Width + 3) / 4 * ((m_Height + 3) / 4) * blockSize)
            return null;
        // ColorRgba32 is four bytes, r, g, b, a.
        return MemoryMarshal.AsBytes(new BcDecoder().DecodeRaw(data, m_Width, m_Height, format).AsSpan()).ToArray();
    }
}

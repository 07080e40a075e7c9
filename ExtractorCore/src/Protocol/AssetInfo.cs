using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExtractorCore.Protocol;

public sealed class TextureAssetInfo
{
    public long PathId { get; set; }
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public AssetStatus Status { get; set; }
    public string? Error { get; set; }

    // Where the decoded PNG was written.
    public string? DecodedPngPath { get; set; }
}

public sealed class MaterialTexEnvEntry
{
    public string Slot { get; set; } = "";
    /// <summary>
    /// A file ID paired with a path ID identifies the referenced texture; TexturePathId is null
    /// when the slot has no texture.
    /// </summary>
    public int TextureFileId { get; set; }
    public long? TexturePathId { get; set; }
    public float ScaleX { get; set; }
    public float ScaleY { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
}

public sealed class MaterialFloatEntry
{
    public string Slot { get; set; } = "";
    public float Value { get; set; }
}

public sealed class MaterialColorEntry
{
    public string Slot { get; set; } = "";
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }
}

public sealed class MaterialAssetInfo
{
    public long PathId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// ShaderFileId and ShaderPathId together identify the shader the material points to.
    /// </summary>
    public int ShaderFileId { get; set; }
    public long ShaderPathId { get; set; }
    public List<MaterialTexEnvEntry> TexEnvs { get; set; } = [];
    public List<MaterialFloatEntry> Floats { get; set; } = [];
    public List<MaterialColorEntry> Colors { get; set; } = [];
    public AssetStatus Status { get; set; }
    public string? Error { get; set; }
}

public sealed class MeshAssetInfo
{
    public long PathId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The size of the mesh's stored bytes in this file; geometry kept in an external stream is not
    /// counted.
    /// </summary>
    public int RawByteSize { get; set; }
    public AssetStatus Status { get; set; }
    public string? Error { get; set; }
}

public sealed class ShaderAssetInfo
{
    public long PathId { get; set; }
    public string Name { get; set; } = "";
    public List<ShaderPropertyDecl> Properties { get; set; } = [];
    public AssetStatus Status { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// One declared property of a Shader: its name and type.
/// </summary>
public sealed class ShaderPropertyDecl
{
    public string Name { get; set; } = "";

    public string Type { get; set; } = "";
}

/// <summary>Lightweight listing row for the `list-assets` command — just enough to pick an asset by PathID/name without decoding its payload.</summary>
public sealed class AssetRef
{
    public long PathId { get; set; }
    /// <summary>
    /// Kept as the raw integer from the file rather than the AssetClassID enum, so unrecognized
    /// type IDs can still be listed.
    /// </summary>
    public int TypeId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class MeshExportResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? BundlePath { get; set; }

    /// <summary>The CAB inner-file name used in the built bundle.</summary>
    public string? CabName { get; set; }

    /// <summary>The m_Container string the embedded object was registered under (the lookup key used to resolve it by name at runtime).</summary>
    public string? ContainerPath { get; set; }
}

public sealed class InspectResult
{
    public string SourcePath { get; set; } = "";
    /// <summary>
    /// Stays null when the source cannot be opened.
    /// </summary>
    public string? UnityVersion { get; set; }
    public List<TextureAssetInfo> Textures { get; set; } = [];
    public List<MaterialAssetInfo> Materials { get; set; } = [];
    public List<MeshAssetInfo> Meshes { get; set; } = [];

    /// <summary>Paths this file's own metadata declares as external dependencies.</summary>
    public List<string> ExternalDependencies { get; set; } = [];

    /// <summary>
    /// Warnings hold soft problems such as a missing class database; per-asset failures are
    /// reported through each asset's Status instead.
    /// </summary>
    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// Serializes a long PathID as a JSON string rather than a JSON number, since PathIDs can
/// exceed the range a JSON number holds exactly in many consumers (2^53 - 1).
/// </summary>
public sealed class LongAsStringJsonConverter : JsonConverter<long>
{
    /// <summary>
    /// For example, the string "9007199254740993" parses to that exact long, which a double-based
    /// JSON number would round.
    /// </summary>
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Accept either a string or a plain number when deserializing.
        return reader.TokenType == JsonTokenType.String
            ? long.Parse(reader.GetString()!, CultureInfo.InvariantCulture)
            : reader.GetInt64();
    }

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
    {
        // The invariant culture gives plain digits with an ASCII minus for negatives, whatever the
        // machine's culture.
        writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
}

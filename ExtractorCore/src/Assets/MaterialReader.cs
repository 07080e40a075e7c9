using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Protocol;
using static ExtractorCore.Assets.TypeInfoResolution;

namespace ExtractorCore.Assets;

/// <summary>
/// Reads a <b>Material</b> (ClassID 21)'s header fields plus its <c>m_SavedProperties</c> bind data
/// (texenvs -- slot -> texture, the human-usable result; floats and colors as structured values).
/// Individual property entries that can't be read are skipped.
/// </summary>
public static class MaterialReader
{
	public static MaterialAssetInfo Read(AssetsManager manager, AssetsFileInstance fileInst, AssetFileInfo info)
	{
		var result = new MaterialAssetInfo { PathId = info.PathId };
		try
		{
			if (!TryGetBaseField(manager, fileInst, info, out var baseField, out var error))
			{
				result.Status = AssetStatus.MissingTypeInfo;
				result.Error = error;
				return result;
			}

			// Failures past the type info check, such as a missing header field, leave the result
			// as DecodeError with the exception text.
			result.Name = baseField["m_Name"].AsString;

			var shader = baseField["m_Shader"];
			result.ShaderFileId = shader["m_FileID"].AsInt;
			result.ShaderPathId = shader["m_PathID"].AsLong;

			var saved = baseField["m_SavedProperties"];
			foreach (var entry in GetArrayChildren(saved["m_TexEnvs"]))
			{
				// A single bad property entry is dropped without failing the whole material; the
				// other entries are still read.
				try
				{
					var data = entry["second"];
					var texture = data["m_Texture"];
					int fileId = texture["m_FileID"].AsInt;
					long pathId = texture["m_PathID"].AsLong;
					result.TexEnvs.Add(new MaterialTexEnvEntry
					{
						Slot = entry["first"].AsString,
						TextureFileId = fileId,
						TexturePathId = pathId == 0 ? null : pathId,
						ScaleX = data["m_Scale"]["x"].AsFloat,
						ScaleY = data["m_Scale"]["y"].AsFloat,
						OffsetX = data["m_Offset"]["x"].AsFloat,
						OffsetY = data["m_Offset"]["y"].AsFloat,
					});
				}
				catch
				{
					// Skip entries that can't be read.
				}
			}
			foreach (var entry in GetArrayChildren(saved["m_Floats"]))
			{
				try
				{
					result.Floats.Add(new MaterialFloatEntry
					{
						Slot = entry["first"].AsString,
						Value = entry["second"].AsFloat,
					});
				}
				catch
				{
					// Skip entries that can't be read.
				}
			}
			foreach (var entry in GetArrayChildren(saved["m_Colors"]))
			{
				try
				{
					var color = entry["second"];
					result.Colors.Add(new MaterialColorEntry
					{
						Slot = entry["first"].AsString,
						R = color["r"].AsFloat,
						G = color["g"].AsFloat,
						B = color["b"].AsFloat,
						A = color["a"].AsFloat,
					});
				}
				catch
				{
					// Skip entries that can't be read.
				}
			}

			result.Status = AssetStatus.Ok;
			return result;
		}
		catch (Exception ex)
		{
			result.Status = AssetStatus.DecodeError;
			result.Error = ex.ToString();
			return result;
		}
	}

	/// <summary>
	/// AssetsTools.NET represents a dictionary's backing array either as a direct child named
	/// "Array" on the field, or directly as the field's child list depending on how the type was
	/// resolved. This handles both shapes rather than depending on one.
	/// </summary>
	private static IReadOnlyList<AssetTypeValueField> GetArrayChildren(AssetTypeValueField? field)
	{
		if (field == null || field.IsDummy)
			return Array.Empty<AssetTypeValueField>();
		// The "Array" child is preferred when it is present and has children; otherwise the
		// field's own children are used.
		var underlying = field["Array"];
		if (underlying is { IsDummy: false, Children: not null })
			return underlying.Children;
		return field.Children ?? (IReadOnlyList<AssetTypeValueField>)Array.Empty<AssetTypeValueField>();
	}
}

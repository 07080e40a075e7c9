/*
 * Reads a mesh's name and on-disk byte size, and returns MissingStreamData with an explanatory
 * error when its buffer data is referenced by a non-empty external path. Missing type info and any
 * exception become status results rather than thrown errors.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Protocol;
using static ExtractorCore.Assets.TypeInfoResolution;

namespace ExtractorCore.Assets;

/// <summary>
/// Reads a <b>Mesh</b> (ClassID 43): name and raw byte size, and <b>fails closed</b> on stream-data
/// meshes whose vertex/index buffers live outside the file.
/// </summary>
public static class MeshReader
{
	public static MeshAssetInfo Read(AssetsManager manager, AssetsFileInstance fileInst, AssetFileInfo info)
	{
		var result = new MeshAssetInfo { PathId = info.PathId };
		try
		{
			if (!TryGetBaseField(manager, fileInst, info, out var baseField, out var error))
			{
				result.Status = AssetStatus.MissingTypeInfo;
				result.Error = error;
				return result;
			}

			result.Name = baseField["m_Name"].AsString;
			// The size comes from the file's asset table entry, not from the decoded fields.
			result.RawByteSize = (int)info.ByteSize;

			var streamData = baseField["m_StreamData"];
			// A dummy field means this layout has no m_StreamData, so there is nothing external to
			// check.
			if (!streamData.IsDummy)
			{
				string path = streamData["path"].AsString;
				// An empty path means the data is embedded, so the mesh counts as Ok.
				if (!string.IsNullOrEmpty(path))
				{
					result.Status = AssetStatus.MissingStreamData;
					result.Error =
						$"Mesh vertex/index data is streamed externally (expected at '{path}') rather than embedded in this file -- " +
						"exporting it as-is would produce an incomplete bundle.";
					return result;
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
}

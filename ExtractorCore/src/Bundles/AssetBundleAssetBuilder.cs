using System.Collections.Generic;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace ExtractorCore.Bundles;

/// <summary>
/// Builds the serialized bytes of an <c>AssetBundle</c> asset (class 142): the container mapping that
/// maps a bundle's asset paths to their <c>PathID</c>s. <see cref="BundleBuilder"/> uses it to emit a
/// fixed one-container bundle.
/// </summary>
public static class AssetBundleAssetBuilder
{
	/// <summary>
	/// <paramref name="entries"/> is the ordered list of physical container paths and the PathID each maps
	/// to; the caller must register an asset at each of those PathIDs (see
	/// <see cref="AssetBundleBuilder.AddAsset"/>) or the bundle will be unloadable.
	/// </summary>
	public static byte[] Build(
		ClassDatabaseFile classDatabase,
		string bundleName,
		IReadOnlyList<ContainerEntry> entries)
	{
		// Class 142 is the AssetBundle type; without its layout in the class database no field
		// order can be known, so this fails before any bytes are written.
		var assetBundleType = classDatabase.FindAssetClassByID(142)
			?? throw new InvalidOperationException(
				"The supplied classdata.tpk has no AssetBundle (ClassID 142) type for this Unity version, " +
				"so the bundle's container layout can't be determined.");

		var template = new AssetTypeTemplateField();
		template.FromClassDatabase(classDatabase, assetBundleType);

		using var bundleStream = new MemoryStream();
		var writer = new AssetsFileWriter(bundleStream) { BigEndian = false };

		// Fields are written in the order the class database's template lists them, so the output
		// follows whatever layout this engine version declares rather than a fixed list.
		foreach (AssetTypeTemplateField topField in template.Children)
		{
			switch (topField.Name)
			{
				case "m_Name":
					WriteString(writer, bundleName, topField);
					break;

				case "m_PreloadTable":
					// One dependency per asset, in container order (writes the ARRAY's Size, then
					// each element -- no wrapping NodeType level).
					writer.Write(entries.Count);
					foreach (ContainerEntry entry in entries)
						WritePPtr(writer, entry.AssetPathId);
					AlignArray(writer, topField);
					break;

				case "m_Container":
					// One (path -> AssetInfo{preloadIndex, preloadSize, asset}) pair per asset, in
					// container order; preloadIndex is the entry's position, preloadSize is 1.
					writer.Write(entries.Count);
					// An array field's first child is the Array node whose children are Size and
					// data; the pair template is that data element, so Children[0] is the pair's
					// "first" string.
					AssetTypeTemplateField containerPair = ArrayElement(topField); // "" <pair> (NodeType wrapper)
					for (int i = 0; i < entries.Count; i++)
					{
						WriteString(writer, entries[i].ContainerPath, containerPair.Children[0]); // first
						// Each container entry points at its own preload slot: entry i has
						// preloadIndex i and preloadSize 1, matching the one PPtr per entry
						// written to m_PreloadTable above.
						writer.Write(i);                                                            // second.preloadIndex
						writer.Write(1);                                                            // second.preloadSize
						WritePPtr(writer, entries[i].AssetPathId);                                  // second.asset
					}
					AlignArray(writer, topField);
					break;

				case "m_MainAsset":
					// AssetInfo{0, 0, PPtr(0,0)}: no main asset.
					writer.Write(0);        // preloadIndex
					writer.Write(0);        // preloadSize
					WritePPtr(writer, 0);   // asset (fileId 0, pathId 0)
					break;

				case "m_RuntimeCompatibility":
					writer.Write(1u);
					break;

				case "m_AssetBundleName":
					WriteString(writer, bundleName, topField);
					break;

				case "m_Dependencies":
					// Empty dependency list.
					writer.Write(0);
					AlignArray(writer, topField);
					break;

				case "m_IsStreamedSceneAssetBundle":
					writer.Write((byte)0);
					// A single byte leaves the stream unaligned; when the template marks this bool
					// aligned, the next field must start on a 4-byte boundary or every later field
					// is read shifted.
					if (topField.IsAligned)
						writer.Align();
					break;

				case "m_ExplicitDataLayout":
					writer.Write(0);
					break;

				case "m_PathFlags":
					writer.Write(7);
					break;

				case "m_SceneHashes":
					writer.Write(0);
					AlignArray(writer, topField);
					break;

				default:
					// Loudly fail rather than silently default-write fields that live in unknown
					// Unity versions -- a guessed-bad AssetBundle (eg the wrong count, or a missing
					// preload entry) gives no signal the problem was on this end, where an explicit
					// error names the real fix.
					throw new NotSupportedException(
						"AssetBundle (142) for this Unity version declares a field this builder doesn't handle: " +
						$"'{topField.Type} {topField.Name}'. Add explicit handling for it rather than letting it default, " +
						"so the written bytes always match what the engine expects.");
			}
		}

		// ToArray on a MemoryStream returns everything written, including the alignment padding.
		writer.Flush();
		return bundleStream.ToArray();
	}

	private static void WriteString(AssetsFileWriter writer, string value, AssetTypeTemplateField stringField)
	{
		writer.WriteCountStringInt32(value);
		AlignArray(writer, stringField);
	}

	private static void WritePPtr(AssetsFileWriter writer, long pathId)
	{
		writer.Write(0);        // fileId (always this bundle)
		writer.Write(pathId);
	}

	private static void AlignArray(AssetsFileWriter writer, AssetTypeTemplateField field)
	{
		// Alignment after a string or array is flagged on the Array child, not on the outer field,
		// so the flag is read from Children[0].
		if (field.Children[0].IsAligned)
			writer.Align();
	}

	private static AssetTypeTemplateField ArrayElement(AssetTypeTemplateField arrayField) => arrayField.Children[0].Children[1];

	/// <param name="ContainerPath">The physical container path (eg "assets/AssetBundleExtractor/&lt;Name&gt;.prefab").</param>
	/// <param name="AssetPathId">The PathID the asset at <paramref name="ContainerPath"/> was registered under.</param>
	public readonly record struct ContainerEntry(string ContainerPath, long AssetPathId);
}

using System.Collections.Generic;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace ExtractorCore.Bundles;

/// <summary>
/// Assembles a blank serialized assets file, registers assets (and their type trees) into it, and
/// writes it out as the single entry of a version-6 <c>UnityFS</c> bundle.
/// </summary>
public sealed class AssetBundleBuilder
{
	private readonly AssetsFile _assetsFile;
	private readonly ClassDatabaseFile _classDatabase;
	/// <summary>
	/// Tracks which type IDs already have a type tree in the metadata, so adding several assets of
	/// one type stores its tree only once.
	/// </summary>
	private readonly HashSet<int> _registeredTypes = new();

	private AssetBundleBuilder(AssetsFile assetsFile, ClassDatabaseFile classDatabase)
	{
		_assetsFile = assetsFile;
		_classDatabase = classDatabase;
	}

	public static AssetBundleBuilder Create(string engineVersion, uint formatVersion, uint targetPlatform, ClassDatabaseFile classDatabase)
	{
		ArgumentNullException.ThrowIfNull(classDatabase);

		// The assets file is built by writing an empty one to bytes and reading it back, so
		// AssetsTools.NET sees a fully formed header and metadata before any asset is added.
		byte[] blankBytes = CreateBlankAssetsFileBytes(engineVersion, formatVersion, targetPlatform);
		var assetsFile = new AssetsFile();
		using (var blankStream = new MemoryStream(blankBytes))
		{
			assetsFile.Read(blankStream);
		}
		return new AssetBundleBuilder(assetsFile, classDatabase);
	}

	/// <summary>
	/// Registers <paramref name="rawAssetBytes"/> as an asset of <paramref name="typeId"/> at
	/// <paramref name="pathId"/>, adding the type's tree to the file the first time it is used.
	/// </summary>
	public void AddAsset(int typeId, long pathId, byte[] rawAssetBytes)
	{
		// The type tree must be in the metadata before AssetFileInfo.Create runs, which is why
		// registration comes first.
		EnsureTypeRegistered(typeId);

		AssetFileInfo info = AssetFileInfo.Create(_assetsFile, pathId, typeId, null, false)
			?? throw new InvalidOperationException(
				$"AssetFileInfo.Create returned null for typeId {typeId} even with the type pre-registered -- this shouldn't happen.");
		info.SetNewData(rawAssetBytes);
		_assetsFile.Metadata.AddAssetInfo(info);
	}

	public void WriteToBundle(string outputBundlePath, string engineVersion, string cabName)
	{
		byte[] assetsFileBytes = WriteAssetsFileBytes();

		var bundle = new AssetBundleFile
		{
			Header = new AssetBundleHeader
			{
				Signature = "UnityFS",
				Version = 6,
				GenerationVersion = "5.x.x",
				EngineVersion = engineVersion,
				FileStreamHeader = new AssetBundleFSHeader { Flags = AssetBundleFSHeaderFlags.HasDirectoryInfo },
			},
		};

		// The single directory entry is named by cabName and holds the whole serialized assets
		// file.
		AssetBundleDirectoryInfo directoryInfo = AssetBundleDirectoryInfo.Create(cabName, true);
		directoryInfo.SetNewData(assetsFileBytes);
		bundle.BlockAndDirInfo = new AssetBundleBlockAndDirInfo
		{
			DirectoryInfos = new List<AssetBundleDirectoryInfo> { directoryInfo },
		};

		using var outputStream = File.Create(outputBundlePath);
		using var outputWriter = new AssetsFileWriter(outputStream);
		bundle.Write(outputWriter, 0);
	}

	private void EnsureTypeRegistered(int typeId)
	{
		// HashSet.Add returns false for a type already seen, so a repeated typeId adds nothing.
		if (!_registeredTypes.Add(typeId))
			return;

		_assetsFile.Metadata.TypeTreeTypes.Add(ClassDatabaseTypeTree.Convert(_classDatabase, typeId));
	}

	private byte[] WriteAssetsFileBytes()
	{
		using var fileStream = new MemoryStream();
		using var fileWriter = new AssetsFileWriter(fileStream);
		_assetsFile.Write(fileWriter, 0);
		fileWriter.Flush();
		return fileStream.ToArray();
	}

	/// <summary>
	/// Writes an empty serialized assets file (header, metadata with no types or assets, padding up to the
	/// data offset) so it can be read back as the starting point for <see cref="AddAsset"/>.
	/// </summary>
	private static byte[] CreateBlankAssetsFileBytes(string engineVersion, uint formatVersion, uint targetPlatform)
	{
		using var blankStream = new MemoryStream();
		var writer = new AssetsFileWriter(blankStream);

		var header = new AssetsFileHeader
		{
			MetadataSize = 0,
			FileSize = -1,
			Version = formatVersion,
			DataOffset = -1,
			Endianness = false,
		};

		var metadata = new AssetsFileMetadata
		{
			UnityVersion = engineVersion,
			TargetPlatform = targetPlatform,
			TypeTreeEnabled = true,
			TypeTreeTypes = new List<TypeTreeType>(),
			AssetInfos = new List<AssetFileInfo>(),
			ScriptTypes = new List<AssetPPtr>(),
			Externals = new List<AssetsFileExternal>(),
			RefTypes = new List<TypeTreeType>(),
			UserInformation = "",
		};

		header.Write(writer);
		metadata.Write(writer, formatVersion);
		// The zero words and alignment here sit between the metadata and the data area; their
		// count depends on the format version (one extra int from version 20).
		writer.Write(0u);
		writer.Align();
		writer.Write(0u);
		writer.Write(0u);
		if (header.Version >= 20)
			writer.Write(0);

		// 19 bytes are subtracted as the header portion written before the metadata; from version
		// 22 the header is 28 bytes larger again, so those bytes are taken off too.
		uint metadataSize = (uint)(writer.Position - 19);
		if (header.Version >= 22)
			metadataSize -= 28;

		// Data starts at 4096 at minimum; a larger file gets the next 16-byte boundary, and one
		// already on a boundary still advances a full 16 bytes, so there is always padding before
		// the data.
		if (writer.Position < 4096)
		{
			while (writer.Position < 4096)
				writer.Write((byte)0);
		}
		else if (writer.Position % 16 == 0)
		{
			writer.Position += 16;
		}
		else
		{
			writer.Align16();
		}

		// The blank file has no asset data, so its total size equals the data offset.
		long dataOffset = writer.Position;
		header.FileSize = dataOffset;
		header.DataOffset = dataOffset;
		header.MetadataSize = metadataSize;

		// Sizes and offsets are known only after padding, so the header is rewritten in place with
		// the final values.
		writer.Position = 0;
		header.Write(writer);
		writer.Position = dataOffset;

		writer.Flush();
		return blankStream.ToArray();
	}
}

/// <summary>
/// Builds a <b>version 6</b> Unity bundle (<c>UnityFS</c>) complete with an <c>AssetBundle</c>
/// (class 142) asset recording each contained asset's container path and <c>PathID</c>.
/// </summary>
public static class BundleBuilder
{
	/// <summary>
	/// The <c>PathID</c> used for the bundle's own <c>AssetBundle</c> (class 142) asset.
	/// </summary>
	private const long AssetBundleAssetPathId = 1L;

	/// <summary>
	/// A short, deterministic CAB name derived from the bundle's output path, the source file's name, and
	/// <c>PathID</c>. Hashed rather than embedding the (potentially arbitrarily long) full path.
	/// </summary>
	public static string MakeCabName(string outputBundlePath, string sourcePath, long pathId)
	{
		// Full output path, source file name and PathID together make the name; the same inputs
		// always give the same CAB name.
		string input = FormattableString.Invariant($"{Path.GetFullPath(outputBundlePath)}|{Path.GetFileName(sourcePath)}|{pathId}");
		byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input));
		return "CAB-" + Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// Builds <paramref name="outputBundlePath"/> as a single-asset bundle containing exactly one asset
	/// (plus its own <c>AssetBundle</c> container entry for it), mapped to
	/// <paramref name="containerPath"/>. <paramref name="rawAssetBytes"/> is the asset's serialized bytes
	/// exactly as they appear in a SerializedFile, passed through verbatim.
	/// </summary>
	public static void BuildSingleAssetBundle(
		string outputBundlePath,
		string engineVersion,
		uint formatVersion,
		uint targetPlatform,
		int typeId,
		long pathId,
		byte[] rawAssetBytes,
		string cabName,
		ClassDatabaseFile classDatabase,
		string containerPath,
		string bundleName)
	{
		// PathID 1 holds the bundle's own AssetBundle asset, so the contained asset must use
		// another ID or the two would collide.
		if (pathId == AssetBundleAssetPathId)
			throw new ArgumentException($"PathID {AssetBundleAssetPathId} is reserved for the bundle's own AssetBundle asset.", nameof(pathId));

		// The container map is built before the assets file because its bytes are registered as an
		// asset alongside the contained one.
		byte[] assetBundleBytes = AssetBundleAssetBuilder.Build(
			classDatabase,
			bundleName,
			new[] { new AssetBundleAssetBuilder.ContainerEntry(containerPath, pathId) });

		var builder = AssetBundleBuilder.Create(engineVersion, formatVersion, targetPlatform, classDatabase);
		builder.AddAsset(142, AssetBundleAssetPathId, assetBundleBytes);
		builder.AddAsset(typeId, pathId, rawAssetBytes);
		builder.WriteToBundle(outputBundlePath, engineVersion, cabName);
	}
}

using System.IO;

namespace ExtractorCore.Bundles;

/// <summary>
/// Cheap signature sniff for the container formats (vs. serialized assets files, which have no magic
/// signature).
/// </summary>
public static class BundleDetector
{
	private static readonly string[] BundleSignatures = { "UnityFS", "UnityWeb", "UnityRaw", "UnityArchive" };

	public static bool LooksLikeBundle(string path)
	{
		using var stream = File.OpenRead(path);
		using var reader = new BinaryReader(stream);
		// ReadBytes returns fewer than 16 bytes for a short file; StartsWithAscii then rejects
		// signatures longer than what was read instead of indexing past the end.
		var header = reader.ReadBytes(16);
		foreach (var sig in BundleSignatures)
		{
			if (StartsWithAscii(header, sig))
				return true;
		}
		return false;
	}

	private static bool StartsWithAscii(byte[] bytes, string ascii)
	{
		if (bytes.Length < ascii.Length)
			return false;
		for (var i = 0; i < ascii.Length; i++)
		{
			if (bytes[i] != (byte)ascii[i])
				return false;
		}
		return true;
	}
}

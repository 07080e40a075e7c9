/*
 * Turns one class database type into a TypeTreeType that can be added to a serialized file's
 * metadata. Its nodes are flattened depth-first into a list, and each type and field name is
 * stored as an offset. Names found in the shared common string table get a flagged offset into
 * that table. Any other name is appended once to a local null-terminated buffer. The type hash is
 * then computed over the finished nodes by resolving those offsets back into strings and hashing
 * them with Md4.
 */
using System.Text;
using AssetsTools.NET;

namespace ExtractorCore.Bundles;

/// <summary>
/// Converts one <c>classdata.tpk</c> type entry (<see cref="ClassDatabaseFile"/>/
/// <see cref="ClassDatabaseType"/>/<see cref="ClassDatabaseTypeNode"/>) into AssetsTools.NET's own
/// register-time <see cref="TypeTreeType"/> representation (<see cref="TypeTreeBlob"/>/<see cref="TypeTreeNode"/>,
/// with string-offset encoding instead of the database's already-resolved strings).
/// </summary>
public static class ClassDatabaseTypeTree
{
	/// <summary>
	/// Set on a string offset to mark it as an offset into the common string table rather than the
	/// local buffer.
	/// </summary>
	private const uint CommonStringFlag = 0x8000_0000;
	/// <summary>
	/// The only meta-flag bit that ComputeTypeHash keeps.
	/// </summary>
	private const uint AlignBytesFlag = 0x0000_4000;

	public static TypeTreeType Convert(ClassDatabaseFile classDatabase, int classId)
	{
		var classDef = classDatabase.FindAssetClassByID(classId)
			?? throw new InvalidOperationException(
				$"The supplied classdata.tpk has no type for ClassID {classId} at this Unity version, " +
				"so the bundle can't describe the asset's layout to the engine.");

		ClassDatabaseTypeNode root = classDef.GetPreferredNode(false)
			?? throw new InvalidOperationException($"ClassID {classId} has no release-mode layout in the supplied classdata.tpk.");

		// These three locals are captured by WriteString and AddNode, so one Convert call builds a
		// single node list and one string buffer.
		var nodes = new List<TypeTreeNode>();
		using var stringBuffer = new MemoryStream();
		var localOffsets = new Dictionary<string, uint>(StringComparer.Ordinal);
		// The root starts at level 0, and every child is one level deeper than its parent.
		AddNode(root, 0);

		return new TypeTreeType
		{
			TypeId = classId,
			IsStrippedType = false,
			ScriptTypeIndex = ushort.MaxValue,
			TypeHash = new Hash128(ComputeTypeHash(nodes, stringBuffer.ToArray())),
			ScriptIdHash = Hash128.NewBlankHash(),
			ExtTypeHash = Hash128.NewBlankHash(),
			IsRefType = false,
			TypeBlobIsDefinition = false,
			TypeBlob = new TypeTreeBlob
			{
				Nodes = nodes,
				StringBufferBytes = stringBuffer.ToArray(),
			},
			TypeDependencies = Array.Empty<int>(),
			TypeReference = null,
		};

		uint WriteString(string value)
		{
			// Common names never enter the local buffer. Their flagged offset lets a reader
			// resolve them from the shared table.
			if (CommonStringOffsets.TryGetValue(value, out uint commonOffset))
				return commonOffset | CommonStringFlag;

			// Repeated names reuse their first offset, so each distinct local string is stored
			// once.
			if (localOffsets.TryGetValue(value, out uint localOffset))
				return localOffset;

			// Each offset is the buffer length before the append. For example, "m_Foo" added first
			// takes offset 0 and 6 bytes with its null terminator, so the next new string gets
			// offset 6.
			uint offset = (uint)stringBuffer.Length;
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			stringBuffer.Write(bytes, 0, bytes.Length);
			stringBuffer.WriteByte(0);
			localOffsets[value] = offset;
			return offset;
		}

		void AddNode(ClassDatabaseTypeNode node, byte level)
		{
			// Index is read before the node is added, so it equals this node's position in the
			// pre-order list. A parent is always added before its children.
			nodes.Add(new TypeTreeNode
			{
				Version = node.Version,
				Level = level,
				TypeFlags = (TypeTreeNodeFlags)node.TypeFlags,
				TypeStrOffset = WriteString(classDatabase.GetString(node.TypeName)),
				NameStrOffset = WriteString(classDatabase.GetString(node.FieldName)),
				ByteSize = node.ByteSize,
				Index = (uint)nodes.Count,
				MetaFlags = node.MetaFlag,
				RefTypeHash = 0,
			});
			foreach (ClassDatabaseTypeNode child in node.Children)
				AddNode(child, (byte)(level + 1));
		}
	}

	/// <summary>
	/// Computes the type-level hash: for each node, its type name and field name (UTF-8), byte size,
	/// type flags, version, and the align-bytes bit of its meta flags are fed in order into one buffer,
	/// which is then hashed with MD4.
	/// </summary>
	private static byte[] ComputeTypeHash(List<TypeTreeNode> nodes, byte[] stringBufferBytes)
	{
		using var feed = new MemoryStream();
		void FeedString(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			feed.Write(bytes, 0, bytes.Length);
		}
		void FeedInt32(int value)
		{
			Span<byte> bytes = stackalloc byte[4];
			BitConverter.TryWriteBytes(bytes, value);
			feed.Write(bytes);
		}

		foreach (TypeTreeNode node in nodes)
		{
			// The offsets are resolved back to text against the same local buffer and common
			// table, so common and local names feed the hash the same way.
			FeedString(node.GetTypeString(stringBufferBytes, TypeTreeType.COMMON_STRING_TABLE));
			FeedString(node.GetNameString(stringBufferBytes, TypeTreeType.COMMON_STRING_TABLE));
			FeedInt32(node.ByteSize);
			FeedInt32((int)node.TypeFlags);
			FeedInt32(node.Version);
			// Every meta-flag bit except the align bit is masked off, so other meta flags leave
			// the hash unchanged.
			FeedInt32((int)node.MetaFlags & (int)AlignBytesFlag);
		}

		return Md4.Hash(feed.ToArray());
	}

	private static Dictionary<string, uint> BuildCommonStringOffsets()
	{
		var table = new Dictionary<string, uint>(StringComparer.Ordinal);
		byte[] commonTable = TypeTreeType.COMMON_STRING_TABLE;
		int start = 0;
		for (int i = 0; i < commonTable.Length; i++)
		{
			if (commonTable[i] != 0)
				continue;

			// Each zero byte ends one string, and the string maps to the offset where it starts.
			// For example, a string in bytes 0–4 with its terminator at 5 maps to 0, and the next
			// string starts at 6.
			table[Encoding.UTF8.GetString(commonTable, start, i - start)] = (uint)start;
			start = i + 1;
		}
		return table;
	}

	/// <summary>
	/// Built once when the type is initialized and shared by all Convert calls.
	/// </summary>
	private static readonly Dictionary<string, uint> CommonStringOffsets = BuildCommonStringOffsets();
}

// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: the type entries
// of a serialized file and their embedded type trees.
using System.Text;

namespace AssetsTools.NET;

public class TypeTreeType
{
    public int TypeId { get; set; }
    public bool IsStrippedType { get; set; }
    public ushort ScriptTypeIndex { get; set; } = ushort.MaxValue;
    public Hash128 ScriptIdHash { get; set; } = Hash128.NewBlankHash();
    public Hash128 TypeHash { get; set; } = Hash128.NewBlankHash();
    public Hash128 ExtTypeHash { get; set; } = Hash128.NewBlankHash();
    public bool IsRefType { get; set; }
    public bool TypeBlobIsDefinition { get; set; }
    public TypeTreeBlob TypeBlob { get; set; } = new();
    public int[] TypeDependencies { get; set; } = Array.Empty<int>();
    public AssetTypeReference? TypeReference { get; set; }

    public static readonly byte[] COMMON_STRING_TABLE = Encoding.ASCII.GetBytes(
        "AABB\0AnimationClip\0AnimationCurve\0AnimationState\0Array\0Base\0BitField\0bitset\0bool\0char\0" +
        "ColorRGBA\0Component\0data\0deque\0double\0dynamic_array\0FastPropertyName\0first\0float\0Font\0" +
        "GameObject\0Generic Mono\0GradientNEW\0GUID\0GUIStyle\0int\0list\0long long\0map\0Matrix4x4f\0MdFour\0" +
        "MonoBehaviour\0MonoScript\0m_ByteSize\0m_Curve\0m_EditorClassIdentifier\0m_EditorHideFlags\0m_Enabled\0" +
        "m_ExtensionPtr\0m_GameObject\0m_Index\0m_IsArray\0m_IsStatic\0m_MetaFlag\0m_Name\0m_ObjectHideFlags\0" +
        "m_PrefabInternal\0m_PrefabParentObject\0m_Script\0m_StaticEditorFlags\0m_Type\0m_Version\0Object\0" +
        "pair\0PPtr<Component>\0PPtr<GameObject>\0PPtr<Material>\0PPtr<MonoBehaviour>\0PPtr<MonoScript>\0" +
        "PPtr<Object>\0PPtr<Prefab>\0PPtr<Sprite>\0PPtr<TextAsset>\0PPtr<Texture>\0PPtr<Texture2D>\0PPtr<Transform>\0" +
        "Prefab\0Quaternionf\0Rectf\0RectInt\0RectOffset\0second\0set\0short\0size\0SInt16\0SInt32\0SInt64\0" +
        "SInt8\0staticvector\0string\0TextAsset\0TextMesh\0Texture\0Texture2D\0Transform\0TypelessData\0UInt16\0" +
        "UInt32\0UInt64\0UInt8\0unsigned int\0unsigned long long\0unsigned short\0vector\0Vector2f\0Vector3f\0" +
        "Vector4f\0m_ScriptingClassIdentifier\0Gradient\0Type*\0int2_storage\0int3_storage\0BoundsInt\0" +
        "m_CorrespondingSourceObject\0m_PrefabInstance\0m_PrefabAsset\0FileSize\0Hash128\0RenderingLayerMask\0" +
        "fixed_array\0EntityId\0LoadableObjectId\0LoadableSceneId\0");

    internal static TypeTreeType Read(AssetsFileReader reader, uint version, bool hasTypeTree, bool isRefType)
    {
        var type = new TypeTreeType { TypeId = reader.ReadInt32(), IsRefType = isRefType };
        type.IsStrippedType = reader.ReadBoolean();
        type.ScriptTypeIndex = reader.ReadUInt16();
        if (type.HasScriptIdHash)
            type.ScriptIdHash = new Hash128(reader.ReadBytes(16));
        type.TypeHash = new Hash128(reader.ReadBytes(16));
        if (!hasTypeTree)
            return type;

        int nodeCount = reader.ReadInt32();
        int stringBufferSize = reader.ReadInt32();
        for (int i = 0; i < nodeCount; i++)
        {
            type.TypeBlob.Nodes.Add(new TypeTreeNode
            {
                Version = reader.ReadUInt16(),
                Level = reader.ReadByte(),
                TypeFlags = (TypeTreeNodeFlags)reader.ReadByte(),
                TypeStrOffset = reader.ReadUInt32(),
                NameStrOffset = reader.ReadUInt32(),
                ByteSize = reader.ReadInt32(),
                Index = reader.ReadUInt32(),
                MetaFlags = reader.ReadUInt32(),
                RefTypeHash = version >= 18 ? reader.ReadUInt64() : 0,
            });
        }
        type.TypeBlob.StringBufferBytes = reader.ReadBytes(stringBufferSize);
        if (version >= 21)
        {
            if (isRefType)
                type.TypeReference = new AssetTypeReference(reader.ReadNullTerminated(), reader.ReadNullTerminated(), reader.ReadNullTerminated());
            else
                type.TypeDependencies = Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadInt32()).ToArray();
        }
        return type;
    }

    internal void Write(AssetsFileWriter writer, uint version, bool hasTypeTree)
    {
        writer.Write(TypeId);
        writer.Write(IsStrippedType);
        writer.Write(ScriptTypeIndex);
        if (HasScriptIdHash)
            writer.Write(ScriptIdHash.data);
        writer.Write(TypeHash.data);
        if (!hasTypeTree)
            return;

        writer.Write(TypeBlob.Nodes.Count);
        writer.Write(TypeBlob.StringBufferBytes.Length);
        foreach (var node in TypeBlob.Nodes)
        {
            writer.Write(node.Version);
            writer.Write(node.Level);
            writer.Write((byte)node.TypeFlags);
            writer.Write(node.TypeStrOffset);
            writer.Write(node.NameStrOffset);
            writer.Write(node.ByteSize);
            writer.Write(node.Index);
            writer.Write(node.MetaFlags);
            if (version >= 18)
                writer.Write(node.RefTypeHash);
        }
        writer.Write(TypeBlob.StringBufferBytes);
        if (version >= 21)
        {
            if (IsRefType)
            {
                var reference = TypeReference ?? new AssetTypeReference("", "", "");
                writer.WriteNullTerminated(reference.ClassName);
                writer.WriteNullTerminated(reference.Namespace);
                writer.WriteNullTerminated(reference.AsmName);
            }
            else
            {
                writer.Write(TypeDependencies.Length);
                foreach (int dependency in TypeDependencies)
                    writer.Write(dependency);
            }
        }
    }

    private bool HasScriptIdHash => TypeId == 114 || (IsRefType && ScriptTypeIndex != ushort.MaxValue);
}

public record AssetTypeReference(string ClassName, string Namespace, string AsmName);

public class TypeTreeBlob
{
    public List<TypeTreeNode> Nodes { get; set; } = new();
    public byte[] StringBufferBytes { get; set; } = Array.Empty<byte>();
}

[Flags]
public enum TypeTreeNodeFlags : byte
{
    None = 0,
    Array = 1,
}

public class TypeTreeNode
{
    public ushort Version { get; set; }
    public byte Level { get; set; }
    public TypeTreeNodeFlags TypeFlags { get; set; }
    public uint TypeStrOffset { get; set; }
    public uint NameStrOffset { get; set; }
    public int ByteSize { get; set; }
    public uint Index { get; set; }
    public uint MetaFlags { get; set; }
    public ulong RefTypeHash { get; set; }

    public string GetTypeString(byte[] stringBuffer, byte[] commonStringBuffer) => ReadString(TypeStrOffset, stringBuffer, commonStringBuffer);

    public string GetNameString(byte[] stringBuffer, byte[] commonStringBuffer) => ReadString(NameStrOffset, stringBuffer, commonStringBuffer);

    /// <summary>The top bit of an offset points into the common table, else into the type's own buffer.</summary>
    private static string ReadString(uint offset, byte[] stringBuffer, byte[] commonStringBuffer)
    {
        byte[] buffer = (offset & 0x8000_0000) != 0 ? commonStringBuffer : stringBuffer;
        int start = (int)(offset & 0x7FFF_FFFF);
        int end = Array.IndexOf(buffer, (byte)0, start);
        return Encoding.UTF8.GetString(buffer, start, (end < 0 ? buffer.Length : end) - start);
    }
}

public class Hash128
{
    public byte[] data;

    public Hash128(byte[] data) => this.data = data;

    public static Hash128 NewBlankHash() => new(new byte[16]);
}

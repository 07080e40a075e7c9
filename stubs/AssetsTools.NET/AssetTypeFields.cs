// Stands in for AssetsTools.NET, which the NuGet registry here does not serve: an object's layout
// (template) from a type tree or a class database, and the value tree read through it.
using System.Text;

namespace AssetsTools.NET;

public class AssetTypeTemplateField
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsArray { get; set; }
    /// <summary>Meta flag 0x4000: the value is followed by an align to 4 bytes.</summary>
    public bool IsAligned { get; set; }
    public List<AssetTypeTemplateField> Children { get; set; } = new();

    public void FromClassDatabase(ClassDatabaseFile cldbFile, ClassDatabaseType cldbType)
    {
        var root = cldbType.GetPreferredNode(false)
            ?? throw new InvalidOperationException($"Class {cldbType.ClassId} has no layout in the class database.");
        FromClassDatabaseNode(cldbFile, root);
    }

    private void FromClassDatabaseNode(ClassDatabaseFile cldbFile, ClassDatabaseTypeNode node)
    {
        Set(cldbFile.GetString(node.TypeName), cldbFile.GetString(node.FieldName), node.TypeFlags, node.MetaFlag);
        foreach (var childNode in node.Children)
        {
            var child = new AssetTypeTemplateField();
            child.FromClassDatabaseNode(cldbFile, childNode);
            Children.Add(child);
        }
    }

    /// <summary>Nodes are stored depth first; each node's level is its depth.</summary>
    public void FromTypeTree(TypeTreeType type)
    {
        var parents = new List<AssetTypeTemplateField>();
        foreach (var node in type.TypeBlob.Nodes)
        {
            var field = parents.Count == 0 ? this : new AssetTypeTemplateField();
            byte[] strings = type.TypeBlob.StringBufferBytes;
            field.Set(node.GetTypeString(strings, TypeTreeType.COMMON_STRING_TABLE), node.GetNameString(strings, TypeTreeType.COMMON_STRING_TABLE),
                (byte)node.TypeFlags, node.MetaFlags);
            if (node.Level > 0)
                parents[node.Level - 1].Children.Add(field);
            parents.RemoveRange(node.Level, parents.Count - node.Level);
            parents.Add(field);
        }
    }

    private void Set(string type, string name, byte typeFlags, uint metaFlags)
    {
        Type = type;
        Name = name;
        IsArray = (typeFlags & 1) != 0;
        IsAligned = (metaFlags & 0x4000) != 0;
    }

    /// <summary>Reads one value of this layout; align is measured from the reader's position 0.</summary>
    public AssetTypeValueField MakeValue(AssetsFileReader reader)
    {
        var value = new AssetTypeValueField { TemplateField = this };
        if (IsArray)
        {
            int count = reader.ReadInt32();
            var element = Children[1];
            if (element.Children.Count == 0 && LeafSize(element.Type) == 1)
                value.Value = reader.ReadBytes(count);
            else
                for (int i = 0; i < count; i++)
                    value.Children.Add(element.MakeValue(reader));
        }
        else if (Type == "string")
        {
            value.Value = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            if (Children.Count > 0 && Children[0].IsAligned)
                reader.Align();
        }
        else if (Children.Count == 0)
        {
            value.Value = ReadLeaf(reader);
        }
        else
        {
            foreach (var child in Children)
                value.Children.Add(child.MakeValue(reader));
        }

        if (IsAligned)
            reader.Align();
        return value;
    }

    private object? ReadLeaf(AssetsFileReader reader) => Type switch
    {
        "bool" or "UInt8" or "char" => (long)reader.ReadByte(),
        "SInt8" => (long)reader.ReadSByte(),
        "short" or "SInt16" => (long)reader.ReadInt16(),
        "UInt16" or "unsigned short" => (long)reader.ReadUInt16(),
        "int" or "SInt32" => (long)reader.ReadInt32(),
        "UInt32" or "unsigned int" or "Type*" => (long)reader.ReadUInt32(),
        "long long" or "SInt64" or "UInt64" or "unsigned long long" or "FileSize" => reader.ReadInt64(),
        "float" => (double)reader.ReadSingle(),
        "double" => reader.ReadDouble(),
        _ => null,
    };

    private static int LeafSize(string type) => type is "bool" or "char" or "SInt8" or "UInt8" ? 1 : 0;
}

public class AssetTypeValueField
{
    private static readonly AssetTypeValueField Dummy = new() { TemplateField = new AssetTypeTemplateField() };

    public AssetTypeTemplateField TemplateField { get; set; } = null!;
    /// <summary>A long for integers, a double for floats, a string, or a byte array.</summary>
    public object? Value { get; set; }
    public List<AssetTypeValueField> Children { get; set; } = new();

    public string Name => TemplateField.Name;
    public bool IsDummy => ReferenceEquals(this, Dummy);

    /// <summary>The child with that field name, else a dummy field.</summary>
    public AssetTypeValueField this[string name] => Children.FirstOrDefault(child => child.Name == name) ?? Dummy;

    public string AsString => Value as string ?? throw NoValue("a string");
    public long AsLong => Value switch
    {
        long number => number,
        double number => (long)number,
        _ => throw NoValue("a number"),
    };
    public int AsInt => (int)AsLong;
    public float AsFloat => Value is double number ? (float)number : AsLong;
    public byte[] AsByteArray => Value as byte[] ?? throw NoValue("bytes");

    private InvalidOperationException NoValue(string what) =>
        new(IsDummy ? $"A dummy field holds no {what}." : $"Field '{Name}' ({TemplateField.Type}) holds no {what}.");
}

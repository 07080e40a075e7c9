/*
 * Builds a summary of one shader asset: its name and its declared properties. It first resolves
 * the asset's type tree. It takes the name from the parsed form when that name is present and
 * non-empty, and otherwise from the top-level name. It then lists the properties found in the
 * parsed form. Missing type info and any exception raised while reading are reported through the
 * result's status and error text rather than thrown.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Protocol;

namespace ExtractorCore.Assets;

public static class ShaderReader
{
    public static ShaderAssetInfo Read(AssetsManager manager, AssetsFileInstance fileInst, AssetFileInfo info)
    {
        var result = new ShaderAssetInfo { PathId = info.PathId };

        try
        {
            if (!TypeInfoResolution.TryGetBaseField(manager, fileInst, info,
                    out AssetTypeValueField baseField, out string? missingTypeInfoError))
            {
                result.Status = AssetStatus.MissingTypeInfo;
                result.Error = missingTypeInfoError;
                return result;
            }

            AssetTypeValueField parsedForm = baseField["m_ParsedForm"];
            // IsDummy marks a field the tree lacks, so an absent parsed form yields an empty name
            // and falls back to the asset's own m_Name.
            string nameFromParsed = parsedForm.IsDummy ? "" : parsedForm["m_Name"].AsString;
            result.Name = !string.IsNullOrEmpty(nameFromParsed) ? nameFromParsed : baseField["m_Name"].AsString;

            result.Properties = ReadProperties(parsedForm);

            result.Status = AssetStatus.Ok;
            return result;
        }
        catch (Exception e)
        {
            result.Status = AssetStatus.DecodeError;
            result.Error = e.ToString();
            return result;
        }
    }

    private static List<ShaderPropertyDecl> ReadProperties(AssetTypeValueField parsedForm)
    {
        var properties = new List<ShaderPropertyDecl>();

        // A missing parsed form or props array gives an empty list rather than null, so the result
        // always has a usable Properties value.
        if (parsedForm.IsDummy)
        {
            return properties;
        }

        AssetTypeValueField propsArray = parsedForm["m_PropInfo"]["m_Props"]["Array"];
        if (propsArray.IsDummy)
        {
            return properties;
        }

        foreach (AssetTypeValueField prop in propsArray.Children)
        {
            // Codes 2 and 3 both map to Float, and any other code maps to null so that property is
            // skipped; for example, code 4 becomes Texture2D.
            string? type = prop["m_Type"].AsInt switch
            {
                0 => "Color",
                1 => "Vector",
                2 or 3 => "Float",
                4 => "Texture2D",
                _ => null,
            };

            if (type is null)
            {
                continue;
            }

            properties.Add(new ShaderPropertyDecl
            {
                Name = prop["m_Name"].AsString,
                Type = type,
            });
        }

        return properties;
    }
}

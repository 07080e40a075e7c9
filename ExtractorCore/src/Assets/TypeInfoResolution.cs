/*
 * Resolves an asset's root type-tree field. Both a thrown lookup error and a null, dummy or
 * childless root become false plus an explanatory message, so readers can report MissingTypeInfo
 * instead of failing. On success, the error output is null.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;

namespace ExtractorCore.Assets;

public static class TypeInfoResolution
{
    public static bool TryGetBaseField(AssetsManager manager, AssetsFileInstance fileInst, AssetFileInfo info,
        out AssetTypeValueField? baseField, out string? missingTypeInfoError)
    {
        try
        {
            baseField = manager.GetBaseField(fileInst, info);
        }
        catch (Exception e)
        {
            baseField = null;
            missingTypeInfoError =
                "Could not resolve a type tree for this asset (missing embedded type tree and no matching " +
                $"class-data package loaded); underlying error: {e.Message}";
            return false;
        }

        // A root without children gives no usable field layout, so it counts as missing type info.
        if (baseField is null || baseField.IsDummy || baseField.Children.Count == 0)
        {
            missingTypeInfoError =
                "Could not resolve a type tree for this asset (missing embedded type tree and no matching class-data package loaded).";
            return false;
        }

        missingTypeInfoError = null;
        return true;
    }
}

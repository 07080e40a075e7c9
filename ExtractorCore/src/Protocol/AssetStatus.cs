/*
 * Outcome codes that the asset readers set on their results.
 */
namespace ExtractorCore.Protocol;

public enum AssetStatus
{
    Ok,
    MissingStreamData,
    MissingTypeInfo,
    DecodeError,
}

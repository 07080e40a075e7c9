using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ExtractorCore;
using ExtractorCore.Protocol;

namespace ExtractorCore.Cli;

/// <summary>
/// Thin command-line wrapper around the in-process ExtractorCore APIs. It inspects one source file,
/// lists every asset of one type id within it ('list-assets'), reads one asset's data, or exports a
/// new bundle from one mesh. Progress for 'inspect' is written to stderr as it happens; stdout
/// carries ONLY the final JSON.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        // Progress and JSON can carry asset names that are not ASCII; this keeps the stdout bytes
        // UTF-8 whatever the console default is.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        if (args.Length == 0)
        {
            Usage();
            return 1;
        }

        // Shared by every command so the JSON shape stays the same: camelCase names, enums written
        // as names, and longs written as strings through LongAsStringJsonConverter.
        var jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new JsonStringEnumConverter(),
                new LongAsStringJsonConverter()
            }
        };

        // --classdata and --asset-path are optional on every command. Pull them out of args before the
        // per-command checks below, so the positional arguments stay where the commands expect them.
        // --classdata loads a class data package into the ExtractorApi; --asset-path is passed on to
        // ExportMeshBundle.
        var classDataPath = TakeOption(ref args, "--classdata");
        // Options are taken out before the second length check. "tool --classdata x" leaves args
        // empty and falls to Usage below instead of being read as a command.
        var assetPathOverride = TakeOption(ref args, "--asset-path");
        // Checked once here, before any command runs, so a bad --classdata path fails every
        // command the same way, even those that would also fail on a missing source.
        if (classDataPath is not null && !File.Exists(classDataPath))
        {
            Console.Error.WriteLine($"--classdata file not found: {classDataPath}");
            return 1;
        }

        // The args.Length check at the top ran before the options were removed, so this one is
        // still needed.
        if (args.Length == 0) return Usage();
        switch (args[0])
        {
            case "inspect":
            {
                if (args.Length < 3) return Usage();
                var inputPath = args[1];
                var outDir = args[2];
                if (!File.Exists(inputPath)) return Fail(inputPath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                // Progress reports go to stderr so that stdout holds only the final JSON written
                // below.
                var progress = new StderrProgress();
                var result = api.Inspect(inputPath, outDir, progress);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            case "export-mesh-bundle":
            {
                // args[1]: source .unity3d. args[2]: Mesh PathId. args[3]: output bundle path.
                if (args.Length < 4) return Usage();
                var sourcePath = args[1];
                // The pathId is parsed before the file check, so a bad id is reported even when
                // the source file is missing.
                if (!long.TryParse(args[2], CultureInfo.InvariantCulture, out var meshPathId)) return FailId(args[2]);
                var outBundlePath = args[3];
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                // assetPathOverride is null when --asset-path was not given; other commands take
                // the option out of args but never use it.
                var result = api.ExportMeshBundle(sourcePath, meshPathId, outBundlePath, assetPathOverride);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                // This is the only command whose exit code follows the result; the others return 0
                // whenever serialization completes.
                return result.Success ? 0 : 1;
            }
            case "list-assets":
            {
                // args[1]: source .unity3d. args[2]: an AssetClassID member name
                // (e.g. Texture2D/Material/Mesh/Shader).
                if (args.Length < 3) return Usage();
                var sourcePath = args[1];
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                // Also accepts numeric strings such as "28", which Enum.TryParse turns into a
                // class id even when no member has that value.
                if (!Enum.TryParse<AssetsTools.NET.Extra.AssetClassID>(args[2], ignoreCase: true, out var classId))
                {
                    Console.Error.WriteLine($"Unrecognized type name: {args[2]}");
                    return 1;
                }
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                var result = api.ListAssets(sourcePath, classId);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            case "read-texture2d":
            {
                if (args.Length < 4) return Usage();
                var sourcePath = args[1];
                if (!long.TryParse(args[2], CultureInfo.InvariantCulture, out var pathId)) return FailId(args[2]);
                var outTexDir = args[3];
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                var result = api.ReadTexture2D(sourcePath, pathId, outTexDir);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            case "read-material":
            {
                if (args.Length < 3) return Usage();
                var sourcePath = args[1];
                if (!long.TryParse(args[2], CultureInfo.InvariantCulture, out var pathId)) return FailId(args[2]);
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                var result = api.ReadMaterial(sourcePath, pathId);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            case "read-mesh":
            {
                if (args.Length < 3) return Usage();
                var sourcePath = args[1];
                if (!long.TryParse(args[2], CultureInfo.InvariantCulture, out var pathId)) return FailId(args[2]);
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                var result = api.ReadMesh(sourcePath, pathId);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            case "read-shader":
            {
                if (args.Length < 3) return Usage();
                var sourcePath = args[1];
                if (!long.TryParse(args[2], CultureInfo.InvariantCulture, out var pathId)) return FailId(args[2]);
                if (!File.Exists(sourcePath)) return Fail(sourcePath);
                using var api = new ExtractorApi();
                if (classDataPath is not null) api.LoadClassDataPackage(classDataPath);
                var result = api.ReadShader(sourcePath, pathId);
                Console.WriteLine(JsonSerializer.Serialize(result, jsonOptions));
                return 0;
            }
            default:
                return Usage();
        }

        // Local function, so the switch cases can return its value of 1 directly.
        int Usage()
        {
            Console.Error.WriteLine(
@"Usage:
  ExtractorCore.Cli inspect <sourcePath> <textureOutDir> [--classdata <path>]
  ExtractorCore.Cli export-mesh-bundle <sourcePath> <meshPathId> <outBundlePath> [--classdata <path>]
  ExtractorCore.Cli list-assets <sourcePath> <typeName> [--classdata <path>]
  ExtractorCore.Cli read-texture2d <sourcePath> <pathId> <outDir> [--classdata <path>]
  ExtractorCore.Cli read-material <sourcePath> <pathId> [--classdata <path>]
  ExtractorCore.Cli read-mesh <sourcePath> <pathId> [--classdata <path>]
  ExtractorCore.Cli read-shader <sourcePath> <pathId> [--classdata <path>]

<typeName> for list-assets is a AssetsTools.NET.Extra.AssetClassID member name, e.g. Texture2D, Material, Mesh, Shader.
Progress for 'inspect' is written to stderr as it runs; stdout only ever carries the final JSON result.");
            return 1;
        }
    }

    internal static int Fail(string path)
    {
        Console.Error.WriteLine($"Source file not found: {path}");
        return 1;
    }

    /// <summary>
    /// The id must fit a signed 64-bit integer; values that overflow are rejected here too.
    /// </summary>
    internal static int FailId(string raw)
    {
        Console.Error.WriteLine($"Invalid pathId (must be an integer): {raw}");
        return 1;
    }

    /// <summary>
    /// Removes the first "<name> <value>" pair from args, wherever it appears in the argument list,
    /// returning its value, or null if none was given. This keeps the commands' positional-index
    /// checks (args[1], args[2], ...) unchanged.
    /// </summary>
    internal static string? TakeOption(ref string[] args, string name)
    {
        // Works on a copy, so args is replaced only when a full name/value pair is found. A
        // trailing name with no value, or no name at all, leaves args untouched and returns null.
        // Matching is exact and case-sensitive, and only the first pair is removed; a second
        // "--classdata x" stays in args as positional text.
        var remaining = args.ToList();
        var index = remaining.IndexOf(name);
        // When the name is the last argument there is no value to take, so it stays in args and
        // can then be read as a positional argument or fail the length check.
        if (index < 0 || index + 1 >= remaining.Count) return null;
        var value = remaining[index + 1];
        // Removes the name and its value together, so the arguments after them shift down by two
        // and the positional indexes stay contiguous.
        remaining.RemoveRange(index, 2);
        args = remaining.ToArray();
        return value;
    }

    /// <summary>
    /// Writes each report to stderr on the calling thread, so the lines keep their order and all
    /// print before Main returns; Progress&lt;T&gt; would post them to the thread pool here.
    /// </summary>
    private sealed class StderrProgress : IProgress<string>
    {
        public void Report(string value) => Console.Error.WriteLine(value);
    }
}

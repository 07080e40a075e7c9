using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace ExtractorCore.Tests;

/// <summary>Runs the program's own Main, as a user's command line does, capturing stdout and stderr.</summary>
public class CliTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    internal static (int ExitCode, string Out, string Err) Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            var main = Assembly.Load("ExtractorCore.Cli").EntryPoint!;
            return ((int)main.Invoke(null, [args])!, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    [Fact]
    public void Inspect_WritesOnlyJsonToStdoutAndProgressToStderr()
    {
        var (code, stdout, stderr) = Run("inspect", _files.WriteAssets("level.assets"), _files.Path("out"));

        Assert.Equal(0, code);
        var json = JsonDocument.Parse(stdout).RootElement;
        Assert.Equal("2019.4.31f1", json.GetProperty("unityVersion").GetString());
        Assert.Equal("sharedassets1.assets", json.GetProperty("externalDependencies")[0].GetString());
        Assert.Equal(2, json.GetProperty("materials").GetArrayLength());
        Assert.Equal("Rock", json.GetProperty("meshes")[0].GetProperty("name").GetString());
        Assert.Contains("Opened 'level.assets' (Unity 2019.4.31f1)", stderr);
        Assert.Contains("Mesh 2/2: Streamed Mesh -> MissingStreamData", stderr);
    }

    [Fact]
    public void Options_AreTakenOutWhereverTheyStand()
    {
        string path = _files.WriteAssets("notree.assets", typeTrees: false);

        var (code, stdout, _) = Run("read-mesh", "--classdata", _files.Tpk, path, "20");

        Assert.Equal(0, code);
        Assert.Equal("Ok", JsonDocument.Parse(stdout).RootElement.GetProperty("status").GetString());
    }

    [Theory]
    [InlineData("read-mesh|missing.assets|abc", "Invalid pathId (must be an integer): abc")]
    [InlineData("read-mesh|missing.assets|20", "Source file not found: missing.assets")]
    [InlineData("list-assets|{level}|Sprite", "Unrecognized type name: Sprite")]
    [InlineData("read-mesh|{level}|20|--classdata|nope.tpk", "--classdata file not found: nope.tpk")]
    [InlineData("read-mesh|--classdata|nope.tpk", "--classdata file not found: nope.tpk")]
    [InlineData("unknown", "Usage:")]
    public void BadArguments_FailWithTheirOwnMessageAndExitCode1(string args, string message)
    {
        string level = _files.WriteAssets("level.assets");

        var (code, stdout, stderr) = Run(args.Replace("{level}", level).Split('|'));

        Assert.Equal((1, ""), (code, stdout));
        Assert.StartsWith(message, stderr);
    }

    [Fact]
    public void ListAssets_TakesAClassNumber()
    {
        var (code, stdout, _) = Run("list-assets", _files.WriteAssets("level.assets"), "48");

        Assert.Equal(0, code);
        Assert.Equal("Custom/Test", JsonDocument.Parse(stdout).RootElement[0].GetProperty("name").GetString());
    }

    [Fact]
    public void NegativePathIds_AreWrittenAndReadWithAnAsciiMinusWhateverTheCulture()
    {
        var objects = TestFiles.Level("level.assets.resS").Select(o => o.PathId == 30 ? (-30, o.ClassId, o.Data) : o).ToArray();
        string level = _files.WriteAssets("level.assets", objects: objects);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fa-IR");
        try
        {
            var (_, listed, _) = Run("list-assets", level, "Shader");
            var (code, stdout, _) = Run("read-shader", level, "-30");

            Assert.Equal("-30", JsonDocument.Parse(listed).RootElement[0].GetProperty("pathId").GetString());
            Assert.Equal(0, code);
            Assert.Equal("-30", JsonDocument.Parse(stdout).RootElement.GetProperty("pathId").GetString());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}

/*
 * Opens one Unity source file per call (a bundle or a bare serialized assets file) through a
 * single shared AssetsManager, and hands its assets to the Texture, Material, Mesh and Shader
 * readers or to BundleBuilder. Every public read follows the same path. OpenSourceFile loads the
 * file, and EnsureClassDatabaseForFile picks a class database for the file's Unity version. Then a
 * reader runs, and CloseSourceFile unloads everything in a finally block. The manager and the
 * package-loaded flag are the only state kept between calls, so LoadClassDataPackage has to run
 * before reads for any class database to be used. ExportMeshBundle copies a Mesh's raw bytes into
 * a freshly built bundle, and it refuses to build when no class database is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using ExtractorCore.Assets;
using ExtractorCore.Bundles;
using ExtractorCore.Protocol;

namespace ExtractorCore;

/// <summary>
/// High-level entry points the CLI wraps. One instance per extraction session so the class
/// database and loaded files can be reused across several reads.
/// </summary>
public sealed class ExtractorApi : IDisposable
{
    /// <summary>
    /// Shared by every call; each public method loads and unloads its own source file, so only
    /// class data stays loaded between calls until Dispose.
    /// </summary>
    private readonly AssetsManager _manager = new();
    /// <summary>
    /// Gates EnsureClassDatabaseForFile; it is set only after LoadClassPackage returns, so a
    /// package load that throws leaves it false.
    /// </summary>
    private bool _classPackageLoaded;

    public void LoadClassDataPackage(string classDataTpkPath)
    {
        _manager.LoadClassPackage(classDataTpkPath);
        _classPackageLoaded = true;
    }

    /// <summary>
    /// Reads every Texture2D, then every Material, then every Mesh, in that order. A file that
    /// can't be opened yields a result holding one warning instead of an exception.
    /// </summary>
    public InspectResult Inspect(string sourcePath, string textureOutputDir, IProgress<string>? progress = null)
    {
        // Made absolute before opening, so SourcePath is filled in even when the open fails.
        var result = new InspectResult { SourcePath = Path.GetFullPath(sourcePath) };
        // Created before the open, so the directory exists even if the source can't be read.
        Directory.CreateDirectory(textureOutputDir);

        var (fileInst, bundleInst, stream, error) = OpenSourceFile(sourcePath);
        if (fileInst is null)
        {
            result.Warnings.Add($"Failed to open '{sourcePath}': {error}");
            return result;
        }

        try
        {
            result.UnityVersion = fileInst.file.Metadata.UnityVersion;
            // These are only the names the metadata declares; none of them is loaded, because the
            // file is opened with loadDeps false.
            result.ExternalDependencies = fileInst.file.Metadata.Externals.Select(e => e.PathName).ToList();

            progress?.Report($"Opened '{Path.GetFileName(sourcePath)}' (Unity {result.UnityVersion})");
            // The warnings are soft; reading continues and may still work from the file's embedded
            // type tree.
            result.Warnings.AddRange(EnsureClassDatabaseForFile(fileInst));

            // No try inside these loops: an exception from a reader leaves the method after the
            // finally block unloads the file, and the partial result is lost.
            var textureInfos = fileInst.file.GetAssetsOfType(AssetClassID.Texture2D);
            for (int i = 0; i < textureInfos.Count; i++)
            {
                var texInfo = TextureReader.Read(_manager, fileInst, bundleInst, textureInfos[i], textureOutputDir);
                result.Textures.Add(texInfo);
                // Counts are 1-based, for example "Texture 3/10: name -> status".
                progress?.Report($"Texture {i + 1}/{textureInfos.Count}: {texInfo.Name} -> {texInfo.Status}");
            }

            var materialInfos = fileInst.file.GetAssetsOfType(AssetClassID.Material);
            for (int i = 0; i < materialInfos.Count; i++)
            {
                var matInfo = MaterialReader.Read(_manager, fileInst, materialInfos[i]);
                result.Materials.Add(matInfo);
                progress?.Report($"Material {i + 1}/{materialInfos.Count}: {matInfo.Name} -> {matInfo.Status}");
            }

            var meshInfos = fileInst.file.GetAssetsOfType(AssetClassID.Mesh);
            for (int i = 0; i < meshInfos.Count; i++)
            {
                var meshInfo = MeshReader.Read(_manager, fileInst, meshInfos[i]);
                result.Meshes.Add(meshInfo);
                progress?.Report($"Mesh {i + 1}/{meshInfos.Count}: {meshInfo.Name} -> {meshInfo.Status}");
            }

            progress?.Report("Done");
        }
        finally
        {
            // Runs on both normal exit and exceptions, so the file, bundle and stream are released
            // either way.
            CloseSourceFile(fileInst, bundleInst, stream);
        }

        return result;
    }

    /// <summary>Read every asset of one AssetClassID as a lightweight listing.</summary>
    public List<AssetRef> ListAssets(string sourcePath, AssetClassID typeId)
    {
        // An unopenable file returns this empty list with no error, which looks the same as a file
        // with no assets of that type.
        var refs = new List<AssetRef>();
        var (fileInst, bundleInst, stream, _) = OpenSourceFile(sourcePath);
        if (fileInst is null) return refs;

        try
        {
            // The warnings are discarded here; name reads may simply fail and fall back to "".
            EnsureClassDatabaseForFile(fileInst);
            foreach (var info in fileInst.file.GetAssetsOfType(typeId))
            {
                // Stays "" when the base field can't be resolved, when m_Name is absent (dummy) or
                // when reading throws.
                string name = "";
                try
                {
                    if (TypeInfoResolution.TryGetBaseField(_manager, fileInst, info, out var baseField, out _))
                    {
                        var val = baseField!["m_Name"];
                        if (!val.IsDummy) name = val.AsString;
                    }
                }
                catch
                {
                    // Name is convenience-only; a failed read here still lists the asset by PathID.
                }

                refs.Add(new AssetRef { PathId = info.PathId, TypeId = info.TypeId, Name = name });
            }
        }
        finally
        {
            CloseSourceFile(fileInst, bundleInst, stream);
        }

        return refs;
    }

    /// <summary>Read one Texture2D by PathID, decode it, and report metadata using the same pipeline as the inspect command.</summary>
    public TextureAssetInfo ReadTexture2D(string sourcePath, long pathId, string outDir)
    {
        // Created before the open, matching Inspect.
        Directory.CreateDirectory(outDir);
        // Open, lookup and type failures become a DecodeError info that carries only the PathID
        // and the message; exceptions thrown by the reader itself still propagate.
        return ReadSingleAsset(sourcePath, pathId, AssetClassID.Texture2D,
            (fileInst, bundleInst, info) => TextureReader.Read(_manager, fileInst, bundleInst, info, outDir),
            error => new TextureAssetInfo { PathId = pathId, Status = AssetStatus.DecodeError, Error = error });
    }

    public MaterialAssetInfo ReadMaterial(string sourcePath, long pathId)
    {
        // The bundle instance is ignored because the material reader takes only the assets file.
        return ReadSingleAsset(sourcePath, pathId, AssetClassID.Material,
            (fileInst, _, info) => MaterialReader.Read(_manager, fileInst, info),
            error => new MaterialAssetInfo { PathId = pathId, Status = AssetStatus.DecodeError, Error = error });
    }

    public MeshAssetInfo ReadMesh(string sourcePath, long pathId)
    {
        return ReadSingleAsset(sourcePath, pathId, AssetClassID.Mesh,
            (fileInst, _, info) => MeshReader.Read(_manager, fileInst, info),
            error => new MeshAssetInfo { PathId = pathId, Status = AssetStatus.DecodeError, Error = error });
    }

    public ShaderAssetInfo ReadShader(string sourcePath, long pathId)
    {
        return ReadSingleAsset(sourcePath, pathId, AssetClassID.Shader,
            (fileInst, _, info) => ShaderReader.Read(_manager, fileInst, info),
            error => new ShaderAssetInfo { PathId = pathId, Status = AssetStatus.DecodeError, Error = error });
    }

    /// <summary>
    /// Build a complete, loadable .bundle containing one Mesh of the given source asset — see
    /// <see cref="BundleBuilder.BuildSingleAssetBundle"/> (a fresh-bundle build, not an edit of
    /// the source). sourcePath may be a .bundle/.unity3d or a bare .assets/serialized file; only
    /// the Mesh's raw bytes (readable from either) are used.
    /// </summary>
    public MeshExportResult ExportMeshBundle(string sourcePath, long meshPathId, string outputBundlePath, string? containerPath = null)
    {
        // Does not use ReadSingleAsset, because every failure has to become a MeshExportResult
        // with Success false.
        var (fileInst, bundleInst, stream, error) = OpenSourceFile(sourcePath);
        if (fileInst is null)
        {
            return new MeshExportResult { Success = false, Error = $"Failed to open '{sourcePath}': {error}" };
        }

        try
        {
            // A null result means the PathID is not in this file.
            var info = fileInst.file.GetAssetInfo(meshPathId);
            if (info is null)
            {
                return new MeshExportResult { Success = false, Error = $"No asset with PathID {meshPathId} in '{sourcePath}'." };
            }

            if (info.TypeId != (int)AssetClassID.Mesh)
            {
                return new MeshExportResult { Success = false, Error = $"Asset at PathID {meshPathId} is not a Mesh (TypeId={info.TypeId})." };
            }

            // Loaded before the streamed-data check and before the build, since both resolve
            // fields through the class database.
            EnsureClassDatabaseForFile(fileInst);

            // Mesh vertex/index data may be stored externally (m_StreamData.path populated
            // instead of data embedded in this file) — refuse with a clear message rather than
            // silently building a bundle that's missing its actual geometry.
            if (TypeInfoResolution.TryGetBaseField(_manager, fileInst, info, out var baseField, out _))
            {
                var streamData = baseField!["m_StreamData"];
                if (!streamData.IsDummy)
                {
                    var streamPath = streamData["path"].AsString;
                    if (!string.IsNullOrEmpty(streamPath))
                    {
                        return new MeshExportResult
                        {
                            Success = false,
                            Error = $"Mesh vertex/index data is streamed externally (expected at '{streamPath}') rather than embedded in this file -- exporting it as-is would produce an incomplete bundle.",
                        };
                    }
                }
            }

            byte[] meshBytes;
            try
            {
                // The serialized bytes are copied as they are, not re-encoded from the parsed
                // tree.
                meshBytes = RawAssetBytes.Read(fileInst, info);
            }
            catch (Exception ex)
            {
                return new MeshExportResult { Success = false, Error = $"Failed to read raw bytes for PathID {meshPathId}: {ex.Message}" };
            }

            // Derived from the output path, the source path and the PathID.
            var cabName = BundleBuilder.MakeCabName(outputBundlePath, sourcePath, meshPathId);
            // For example "out/rock.bundle" gives the root name "rock".
            var rootName = Path.GetFileNameWithoutExtension(outputBundlePath);

            // Container path: the caller's own (pass containerPath), else a reasonable default
            // derived from the asset's own name.
            var liveContainerPath = containerPath ?? DefaultContainerPath(fileInst, info);

            // Checked only after the raw bytes are read. The class database can be missing here
            // because no package was loaded or the version lookup failed, and those warnings were
            // dropped above.
            if (_manager.ClassDatabase is null)
            {
                return new MeshExportResult { Success = false, Error = "No class database loaded for this file's Unity version, so the bundle's asset container can't be built -- supply a classdata.tpk (--classdata). Without a container, AssetBundle.LoadAsset() can't resolve the mesh by name at runtime." };
            }

            try
            {
                // The source's Unity version, header version and target platform are passed
                // through so the new bundle is serialized in the same format. The mesh keeps its
                // original PathID.
                BundleBuilder.BuildSingleAssetBundle(
                    outputBundlePath,
                    fileInst.file.Metadata.UnityVersion,
                    fileInst.file.Header.Version,
                    fileInst.file.Metadata.TargetPlatform,
                    (int)AssetClassID.Mesh,
                    meshPathId,
                    meshBytes,
                    cabName,
                    _manager.ClassDatabase,
                    liveContainerPath,
                    rootName);
            }
            catch (Exception ex)
            {
                return new MeshExportResult { Success = false, Error = $"Failed to build the donor bundle: {ex.Message}" };
            }

            // Made absolute so the caller gets a location that doesn't depend on the working
            // directory.
            return new MeshExportResult
            {
                Success = true,
                BundlePath = Path.GetFullPath(outputBundlePath),
                CabName = cabName,
                ContainerPath = liveContainerPath,
            };
        }
        finally
        {
            // Also runs on the early error returns above.
            CloseSourceFile(fileInst, bundleInst, stream);
        }
    }

    /// <summary>
    /// Derive a container string from the Mesh's own name (or its PathID when it has none),
    /// lowercased with a .mesh suffix.
    /// </summary>
    private string DefaultContainerPath(AssetsFileInstance fileInst, AssetFileInfo info)
    {
        // The fallback name comes from the PathID. Invariant formatting keeps it as plain digits
        // with an ASCII minus, whatever the culture; PathID 42 gives "mesh_42" and finally
        // "assets/mesh_42.mesh".
        var name = FormattableString.Invariant($"mesh_{info.PathId}");
        if (TypeInfoResolution.TryGetBaseField(_manager, fileInst, info, out var baseField, out _))
        {
            var meshName = baseField!["m_Name"].AsString;
            // Empty or whitespace-only names keep the PathID fallback.
            if (!string.IsNullOrWhiteSpace(meshName)) name = meshName;
        }

        // Safe container path component: no characters invalid in a file name.
        foreach (var bad in Path.GetInvalidFileNameChars())
        {
            // For example "Rock/Big" becomes "Rock_Big" and then "assets/rock_big.mesh", because
            // '/' is an invalid file-name character.
            name = name.Replace(bad, '_');
        }

        return $"assets/{name.ToLowerInvariant()}.mesh";
    }

    /// <summary>
    /// Shared body of the single-asset reads. It opens the file, looks up the PathID and checks
    /// that its type matches expectedType, with each failure turned into a result by onError. It
    /// then loads the class database and runs read while the file is still loaded.
    /// </summary>
    private T ReadSingleAsset<T>(string sourcePath, long pathId, AssetClassID expectedType, Func<AssetsFileInstance, BundleFileInstance?, AssetFileInfo, T> read, Func<string, T> onError)
    {
        var (fileInst, bundleInst, stream, error) = OpenSourceFile(sourcePath);
        if (fileInst is null)
        {
            return onError($"Failed to open '{sourcePath}': {error}");
        }

        try
        {
            var info = fileInst.file.GetAssetInfo(pathId);
            if (info is null)
            {
                return onError($"No asset with PathID {pathId} in '{sourcePath}'.");
            }

            if (info.TypeId != (int)expectedType)
            {
                return onError($"Asset at PathID {pathId} is not a {expectedType} (TypeId={info.TypeId}).");
            }

            EnsureClassDatabaseForFile(fileInst);
            // The finally block unloads the file only after read has returned its result.
            return read(fileInst, bundleInst, info);
        }
        finally
        {
            CloseSourceFile(fileInst, bundleInst, stream);
        }
    }

    /// <summary>
    /// Returns either a loaded file, with a bundle instance only for bundles, and a null error, or
    /// all nulls with the exception message. On success the caller owns all three handles and has
    /// to pass them to CloseSourceFile.
    /// </summary>
    private (AssetsFileInstance? FileInst, BundleFileInstance? BundleInst, FileStream? Stream, string? Error) OpenSourceFile(string sourcePath)
    {
        FileStream? fileStream = null;
        BundleFileInstance? bundleInst = null;
        try
        {
            fileStream = File.OpenRead(sourcePath);
            AssetsFileInstance fileInst;

            // Bundle detection is left to BundleDetector; anything it rejects is parsed as a bare
            // serialized file.
            if (BundleDetector.LooksLikeBundle(sourcePath))
            {
                bundleInst = _manager.LoadBundleFile(fileStream, sourcePath, unload: true);
                // Only the bundle's first inner file (index 0) is loaded; any other inner files
                // are never read.
                fileInst = _manager.LoadAssetsFileFromBundle(bundleInst, 0, loadDeps: false);
            }
            else
            {
                // loadDeps false keeps external dependencies unloaded, so only this one file's
                // assets are visible.
                fileInst = _manager.LoadAssetsFile(fileStream, sourcePath, loadDeps: false);
            }

            return (fileInst, bundleInst, fileStream, null);
        }
        catch (Exception ex)
        {
            // On failure the bundle is unloaded and the stream disposed here because the caller
            // receives neither to close.
            if (bundleInst is not null) _manager.UnloadBundleFile(bundleInst);
            fileStream?.Dispose();
            return (null, null, null, ex.Message);
        }
    }

    /// <summary>
    /// Releases in reverse order of loading: first the assets file, then the bundle it came from,
    /// and the stream last. Null handles are skipped, so a partial open can be passed in.
    /// </summary>
    private void CloseSourceFile(AssetsFileInstance? fileInst, BundleFileInstance? bundleInst, FileStream? stream)
    {
        if (fileInst is not null)
        {
            _manager.UnloadAssetsFile(fileInst);
        }

        if (bundleInst is not null)
        {
            _manager.UnloadBundleFile(bundleInst);
        }

        stream?.Dispose();
    }

    /// <summary>
    /// Make sure a class database matching this file's Unity version is loaded before any asset
    /// value-field conversion is attempted. Returns soft warnings (not fatal errors) when no
    /// class-data package is loaded or no matching database could be loaded from it, so callers
    /// can still surface a useful message instead of an unrecoverable read error.
    /// </summary>
    private List<string> EnsureClassDatabaseForFile(AssetsFileInstance fileInst)
    {
        var warnings = new List<string>();

        // Without a package this returns one warning and leaves the manager's class database
        // untouched.
        if (!_classPackageLoaded)
        {
            warnings.Add(
                "No class-data package loaded; relying on this file's own embedded type tree. " +
                $"If asset reads fail with MissingTypeInfo, supply a classdata.tpk matching this file's Unity version (detected: '{fileInst.file.Metadata.UnityVersion}').");
            return warnings;
        }

        try
        {
            // Runs on every read, using the version of the file being read.
            _manager.LoadClassDatabaseFromPackage(fileInst.file.Metadata.UnityVersion);
        }
        catch (Exception ex)
        {
            // Failures become a warning, and reads fall back to whatever type information is
            // otherwise available.
            warnings.Add($"Could not load a class database for Unity version '{fileInst.file.Metadata.UnityVersion}' from the loaded package: {ex.Message}");
        }

        return warnings;
    }

    public void Dispose()
    {
        // Releases everything the manager still holds; instances from OpenSourceFile are already
        // unloaded by CloseSourceFile.
        _manager.UnloadAll(true);
    }
}

/*
 * Merges translated text into Naninovel scripts as the engine loads them, using files in a folder
 * beside the plugin, and can also write scripts back out as .nani files. Awake sets fixed folders
 * and starts the base class coroutine, which waits for the engine and then retries inject until it
 * stops throwing. inject subscribes HandleScriptLoaded to both script loaders, and the handler
 * passes each valid script to TryReplaceScriptSafe. The dump path (DumpByLocateAsync, then
 * LoadAndDumpAsync, then DumpScriptSafe) runs only when the locate flag is set.
 * NormalizeScriptPath gives every path one key form for the dumped set, the output paths and the
 * translation lookups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Naninovel;
using Naninovel.Parsing;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

/// <summary>
/// Base plugin that finds the Naninovel engine by reflection, so a derived plugin can defer its
/// setup until the engine reports itself initialized.
/// </summary>
public class NaninovelPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Retry gap and total window, in real seconds, for the patch loop; 40 / 0.5 allows about 80
    /// attempts.
    /// </summary>
    private const float PollInterval = 0.5f;
    private const float PollDuration = 40f;
    protected bool IsNaninovelInitialized()
    {
        // Tries two assembly-qualified names, then scans every loaded assembly; a null type means
        // the engine is not loaded yet.
        Type engineType = Type.GetType("Naninovel.Engine, Elringus.Naninovel.Runtime");
        if (engineType == null)
        {
            engineType = Type.GetType("Naninovel.Engine, Naninovel.Runtime");
        }
        if (engineType == null)
        {
            engineType = FindTypeByFullName("Naninovel.Engine");
        }

        if (engineType == null)
        {
            return false;
        }

        // Accepts a public static property, or failing that a field, named Initialized or
        // IsInitialized, and reads it only when it is a bool.
        var prop = engineType.GetProperty("Initialized", BindingFlags.Static | BindingFlags.Public)
                   ?? engineType.GetProperty("IsInitialized", BindingFlags.Static | BindingFlags.Public);
        if (prop != null && prop.PropertyType == typeof(bool))
        {
            return (bool)prop.GetValue(null, null);
        }

        var field = engineType.GetField("Initialized", BindingFlags.Static | BindingFlags.Public)
                    ?? engineType.GetField("IsInitialized", BindingFlags.Static | BindingFlags.Public);
        if (field != null && field.FieldType == typeof(bool))
        {
            return (bool)field.GetValue(null);
        }

        // The type exists but exposes no readable flag, so readiness cannot be checked and the
        // engine counts as ready.
        return true;
    }

    protected static Type FindTypeByFullName(string fullName)
    {
        // Returns the first match in assembly order; an assembly that throws while resolving the
        // name is skipped.
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type type = asm.GetType(fullName, false);
                if (type != null)
                {
                    return type;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    protected IEnumerator WaitNaninovelThenPatch(Action patchAction)
    {
        // Let runtime assemblies/services register first.
        yield return null;
        yield return null;
        yield return null;

        // Waits up to 30 real seconds, polling every 0.25 s; on timeout it goes on to the patch
        // loop anyway.
        float timeout = Time.realtimeSinceStartup + 30f;
        while (Time.realtimeSinceStartup < timeout && !IsNaninovelInitialized())
        {
            yield return new WaitForSecondsRealtime(0.25f);
        }

        // The first call to patchAction that returns without throwing ends the loop; if every call
        // throws for PollDuration, the loop just stops.
        float end = Time.realtimeSinceStartup + PollDuration;
        while (Time.realtimeSinceStartup < end)
        {
            try
            {
                if (patchAction == null)
                {
                    break;
                }
                patchAction();
                break;
            }
            catch
            {
                // Retry while game and compiler services are still starting.
            }

            yield return new WaitForSecondsRealtime(PollInterval);
        }
    }
}

[BepInPlugin("com.torlator.naniscriptprocess", "Naninovel Script Dump and Replace", "1.0.0")]
public class NaninovelScriptDumper : NaninovelPlugin
{
    /// <summary>
    /// Private Script fields reached by reflection; if any of the four is missing,
    /// TryReplaceScriptSafe returns without changing anything.
    /// </summary>
    private static readonly FieldInfo ScriptPathField = typeof(Script)
        .GetField("path", BindingFlags.Instance | BindingFlags.NonPublic);
        
    private static readonly FieldInfo ScriptTextMapField = typeof(Script)
        .GetField("textMap", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo ScriptPlaylistField = typeof(Script)
        .GetField("playlist", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly FieldInfo ScriptLinesField = typeof(Script)
        .GetField("lines", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static new ManualLogSource Log;
    /// <summary>
    /// Normalized paths already written, compared ignoring case, so each script is dumped at most
    /// once per session.
    /// </summary>
    private readonly HashSet<string> dumped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> replacedInstanceIds = new HashSet<int>();
    private readonly HashSet<string> replaceMissLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private bool cfgDumpByLocateOnInit;
    private string cfgOutputDirName;
    private bool cfgReplaceEnabled;
    private string cfgReplaceDirName;
    private string outputRoot;
    private string replaceRoot;
    private IScriptManager scriptManager;

    private void Awake()
    {
        Log = Logger;
        cfgDumpByLocateOnInit = false;
        cfgOutputDirName = "dump_nani";
        cfgReplaceEnabled = true;
        cfgReplaceDirName = "trans";
        // Both roots are folders beside the plugin DLL, named dump_nani and trans; "." is used
        // when the location has no directory part.
        var pluginDir = Path.GetDirectoryName(Info.Location) ?? ".";
        outputRoot = Path.Combine(pluginDir, cfgOutputDirName);
        replaceRoot = Path.Combine(pluginDir, cfgReplaceDirName);
        if (cfgDumpByLocateOnInit)
        {
            Directory.CreateDirectory(outputRoot);
        }
        // inject runs inside the retry loop, so its exception for a missing script manager just
        // leads to another attempt half a second later.
        StartCoroutine(WaitNaninovelThenPatch(inject));
    }

    private void inject()
    {
        Engine.TryGetService<IScriptManager>(out scriptManager);
        if (scriptManager == null)
        {
            throw new Exception("Failed to get IScriptManager from engine.");
        }
        // Both the built-in and the external loader report through one handler, so scripts from
        // either source get translations.
        scriptManager.ScriptLoader.OnLoaded += HandleScriptLoaded;
        scriptManager.ExternalScriptLoader.OnLoaded += HandleScriptLoaded;
        // The task is not awaited; DumpByLocateAsync returns quietly if locating fails.
        _ = DumpByLocateIfNeededAsync();
    }

    private async Task DumpByLocateIfNeededAsync()
    {
        if (cfgDumpByLocateOnInit)
        {
            await DumpByLocateAsync();
        }
    }

    private async Task DumpByLocateAsync()
    {
        IReadOnlyCollection<string> paths = null;
        try
        {
            // A throw or an empty result ends the dump with nothing written.
            paths = await scriptManager.ScriptLoader.Locate(null);
        }
        catch (Exception ex)
        {
            return;
        }

        if (paths == null || paths.Count == 0)
        {
            return;
        }
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            await LoadAndDumpAsync(path, "locate");
            // Yields between scripts so the loads do not all run back to back in one continuation.
            await Task.Yield();
        }
    }

    private async Task LoadAndDumpAsync(string scriptPath, string sourceTag)
    {
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            return;
        }

        // Dedupe uses the normalized form, so "/Chapter1.nani" and "chapter1" count as one script.
        string normalized = NormalizeScriptPath(scriptPath);
        if (dumped.Contains(normalized))
        {
            return;
        }

        Resource<Script> loaded;
        try
        {
            // The plugin is the holder passed to Load, and the same holder is passed to Release
            // after dumping.
            loaded = await scriptManager.ScriptLoader.Load(scriptPath, this);
        }
        catch (Exception ex)
        {
            return;
        }

        if (loaded == null || !loaded.Valid || loaded.Object == null)
        {
            return;
        }

        DumpScriptSafe(loaded.Object, sourceTag + "/load");
        try
        {
            scriptManager.ScriptLoader.Release(scriptPath, this);
        }
        catch
        {
        }
    }

    private void HandleScriptLoaded(Resource<Script> resource)
    {
        // Skips resources that are invalid or hold no Script.
        if (resource == null || !resource.Valid || resource.Object == null)
        {
            return;
        }

        if (cfgReplaceEnabled)
        {
            TryReplaceScriptSafe(resource.Object, "runtime-loaded");
        }
    }

    private void TryReplaceScriptSafe(Script target, string sourceTag)
    {
        if (target == null)
        {
            return;
        }
        if (ScriptPathField == null || ScriptTextMapField == null || ScriptPlaylistField == null || ScriptLinesField == null)
        {
            return;
        }

        // The instance id and normalized path are logged for every loaded script, before the
        // empty-path check.
        int instanceId = target.GetInstanceID();
        string normalized = NormalizeScriptPath(target.Path);
        
        Log.LogInfo(
            $"Script loaded: {normalized} (source: {sourceTag}, instanceId: {instanceId})");
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // The edition decides the folders: the base edition tries trans/base before trans/.
        EncoreGameVersion.TryDetect();
        // Resolve gets the translation root, its base subfolder and the normalized path; a null
        // result means no translation file, and the script stays as loaded.
        string translationPath = EncoreScriptFiles.Resolve(replaceRoot, Path.Combine(replaceRoot, "base"), normalized, EncoreGameVersion.IsPlus);
        if (translationPath == null)
        {
            return;
        }
        Script donor = null;
        try
        {
            string text = File.ReadAllText(translationPath, Encoding.UTF8);
            // The translation is parsed into a separate donor Script under the same normalized
            // path, only to read its text map.
            donor = Script.FromText(normalized, text, translationPath);
            if (donor == null)
            {
                return;
            }
            // Only the text map is merged in; the target keeps its own playlist and lines, so the
            // translation must keep the same text identifiers or map them in the alias file.
            ScriptTextMapField.SetValue(target, EncoreScriptFiles.MergeTextMap(
                (IReadOnlyDictionary<string, string>)ScriptTextMapField.GetValue(target),
                (IReadOnlyDictionary<string, string>)ScriptTextMapField.GetValue(donor),
                Path.Combine(replaceRoot, "base_text_id_aliases.tsv"), normalized, EncoreGameVersion.IsPlus));
        }
        catch (Exception ex)
        {
            // Any read, parse or merge failure is logged with the script path, and the target's
            // text map stays unchanged because SetValue is the last step.
            Log.LogWarning(normalized + " | " + ex.Message);
        }
        finally
        {
            if (donor != null)
            {
                try
                {
                    // The donor is a Unity object made only for this merge, so it is destroyed
                    // whatever the outcome.
                    UnityEngine.Object.Destroy(donor);
                }
                catch
                {
                }
            }
        }
    }

    private void DumpScriptSafe(Script script, string sourceTag)
    {
        if (script == null)
        {
            return;
        }
        string normalized = NormalizeScriptPath(script.Path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // A script without a path is filed under its sanitized object name, e.g.
            // "__unknown/intro".
            normalized = "__unknown/" + SanitizeSegment(script.name);
        }

        if (dumped.Contains(normalized))
        {
            return;
        }

        try
        {
            // Falls back to a serializer built from the compiler syntax when none is set.
            var serializer = Compiler.ScriptAssetSerializer ?? new ScriptAssetSerializer(Compiler.Syntax);
            string text = serializer.Serialize(script);
            var outputPath = BuildOutputPath(normalized);
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Writes UTF-8 without a byte order mark; the path is marked dumped only after the
            // write succeeds, so a failed write can be tried again on a later load.
            File.WriteAllText(outputPath, text, new UTF8Encoding(false));
            dumped.Add(normalized);
        }
        catch (Exception ex)
        {
        }
    }

    private string BuildOutputPath(string scriptPath)
    {
        var normalized = NormalizeScriptPath(scriptPath);
        // Splits on "/", drops empty parts and sanitizes each one, e.g. "ch1//scene" gives ch1 and
        // scene, then dump_nani/ch1/scene.nani.
        var segments = normalized
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(SanitizeSegment)
            .ToArray();
        // Happens when the path holds no segment once split, e.g. an empty path.
        if (segments.Length == 0)
        {
            return Path.Combine(outputRoot, "__unknown.nani");
        }

        var relative = Path.Combine(segments);
        return Path.Combine(outputRoot, relative + ".nani");
    }

    private static string NormalizeScriptPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Trims, turns backslashes into slashes, strips every leading slash and one trailing
        // ".nani" in any case, e.g. " \dir\A.NANI " becomes "dir/A".
        var normalized = value.Trim().Replace('\\', '/');
        while (normalized.StartsWith("/", StringComparison.Ordinal))
        {
            normalized = normalized.Substring(1);
        }

        if (normalized.EndsWith(".nani", StringComparison.OrdinalIgnoreCase))
        {
            // Five is the length of ".nani".
            normalized = normalized.Substring(0, normalized.Length - 5);
        }

        return normalized;
    }

    private static string SanitizeSegment(string segment)
    {
        if (string.IsNullOrEmpty(segment))
        {
            return "_";
        }

        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(segment.Length);
        foreach (char ch in segment)
        {
            // Each character that is invalid in a file name becomes "_"; a blank result after
            // trimming also becomes "_".
            builder.Append(invalid.Contains(ch) ? '_' : ch);
        }

        var cleaned = builder.ToString().Trim();
        return cleaned.Length == 0 ? "_" : cleaned;
    }

    private void OnDestroy()
    {
    }
}

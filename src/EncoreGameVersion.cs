/*
 * Works out from the game's loaded script list whether the plus edition is running, then uses that
 * flag to pick the window title and to choose and merge script text. TryDetect caches its answer
 * after the first non-empty list. The isPlus argument given to Resolve and MergeTextMap decides
 * whether base-folder files and aliases are used. Plus mode reads only the common folder and skips
 * aliases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Naninovel;

internal static class EncoreGameVersion
{
    internal const string PlusMarker = "scenario4_0024_1";

    internal static bool IsDetected { get; private set; }
    internal static bool IsPlus { get; private set; }

    internal static string WindowTitle { get { return IsPlus ? "【晨曦翻译社】Encore! plus! " : "【晨曦翻译社】Encore! "; } }

    // 使用游戏自身暴露的脚本列表做一次性检测；列表来自 ScriptAssets.GetAllPaths()，
    // 而不是直接遍历文件系统，因此可观察到游戏启动时加载的最终脚本集合。
    internal static bool TryDetect()
    {
        // Once detection succeeds it never runs again. A null or empty list returns false without
        // setting IsDetected, so a later call can retry.
        if (IsDetected) return true;

        IReadOnlyCollection<string> paths = ScriptAssets.GetAllPaths();
        if (paths == null || paths.Count == 0) return false;

        IsPlus = ContainsPlusScript(paths);
        IsDetected = true;
        return true;
    }

    internal static bool ContainsPlusScript(IEnumerable<string> paths)
    {
        if (paths == null) return false;
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            // Reduces each path to a bare name, e.g. "Scenario\scenario4_0024_1.nani" becomes
            // "scenario4_0024_1", which matches PlusMarker.
            string name = path.Trim().Replace('\\', '/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            if (name.EndsWith(".nani", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 5);
            if (string.Equals(name, PlusMarker, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

internal static class EncoreScriptFiles
{
    internal static Dictionary<string, string> MergeTextMap(IReadOnlyDictionary<string, string> original, IReadOnlyDictionary<string, string> translated, string aliasesFile, string scriptPath, bool isPlus)
    {
        // Keys compare ordinally, so IDs that differ only in case stay separate. Translated
        // entries overwrite originals with the same key.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in original) map[line.Key] = line.Value;
        foreach (var line in translated) map[line.Key] = line.Value;
        if (isPlus || !File.Exists(aliasesFile)) return map;
        foreach (var line in File.ReadLines(aliasesFile))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
            // Each alias line must hold exactly three tab-separated fields: script path, base ID,
            // translated ID. A malformed line throws even when it belongs to another script,
            // because the count check comes first.
            var part = line.Split('\t');
            if (part.Length != 3) throw new InvalidDataException("Invalid base text ID alias: " + line);
            if (!string.Equals(part[0], scriptPath, StringComparison.OrdinalIgnoreCase)) continue;
            string value;
            // Copies the translated text of part[2] onto base ID part[1]. Either ID being absent
            // throws.
            if (!original.ContainsKey(part[1]) || !translated.TryGetValue(part[2], out value)) throw new InvalidDataException("Base text ID alias does not match loaded scripts: " + line);
            map[part[1]] = value;
        }
        return map;
    }

    internal static string Resolve(string commonRoot, string baseRoot, string scriptPath, bool isPlus)
    {
        string[] paths = CandidatePaths(scriptPath);

        // Non-plus looks in baseRoot first and falls back to commonRoot. Plus looks only in
        // commonRoot.
        if (!isPlus)
        {
            string baseFile = Find(baseRoot, paths);
            if (baseFile != null) return baseFile;
        }
        return Find(commonRoot, paths);
    }

    private static string[] CandidatePaths(string scriptPath)
    {
        string path = (scriptPath ?? "").Trim().Replace('\\', '/').TrimStart('/');
        if (path.EndsWith(".nani", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - 5);
        if (path.Length == 0) return new string[0];
        // Any "..", "." or colon-bearing segment gives no candidates, so Resolve returns null.
        foreach (var part in path.Split('/')) if (part == ".." || part == "." || part.Contains(":")) return new string[0];

        // 游戏内 AVG 显示为 Scenario/...；Add-on 简日鉴赏显示为 Replay/... 且在 Scenario/Replay 下。
        if (path.StartsWith("Scenario/Replay/", StringComparison.OrdinalIgnoreCase)) return new[] { path, "Scenario/" + path.Substring("Scenario/Replay/".Length) };
        // "Replay/a/b" yields "Replay/a/b" and then "Scenario/a/b", tried in that order.
        if (path.StartsWith("Replay/", StringComparison.OrdinalIgnoreCase)) return new[] { path, "Scenario/" + path.Substring("Replay/".Length) };
        return new[] { path };
    }

    private static string Find(string root, IEnumerable<string> paths)
    {
        foreach (string p in paths)
        {
            // Puts the ".nani" extension back and switches to the platform's separator.
            string file = Path.Combine(root, p.Replace('/', Path.DirectorySeparatorChar) + ".nani");
            if (File.Exists(file)) return file;
        }
        return null;
    }
}

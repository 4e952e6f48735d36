/*
 * Redirects certain auto-voice paths returned by Naninovel's
 * AutoVoiceResolver.Resolve(LocalizableText) to other paths. Awake patches that method with a
 * Harmony postfix, which looks up each returned path in a fixed alias table, swaps in the mapped
 * path, and logs each remapped path once. OnDestroy removes the patch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Naninovel;
using BepInEx;
using HarmonyLib;

[BepInPlugin("com.torlator.voiceindexfix", "Auto Voice Index Fix", "1.1.0")]
public sealed class AutoVoiceIndexFixPlugin : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Matching ignores letter case, so a resolved path that differs from a key only in case is
    /// still remapped.
    /// </summary>
    private static readonly Dictionary<string, string> VoiceAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {
            "Scenario/scenario4_0030/~b0cfde8e",
            "Scenario/scenario4_0030/~c90e6491"
        },
        {
            "Scenario/scenario2_0014/~72549e99",
            "Scenario/scenario2_0014/~4f29193"
        }
    };

    /// <summary>
    /// Records originals already logged so repeated resolves log once; it is only touched inside
    /// the lock.
    /// </summary>
    private static readonly HashSet<string> loggedAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private HarmonyLib.Harmony harmony;
    private static BepInEx.Logging.ManualLogSource log;

    private void Awake()
    {
        // Static copy lets the static postfix log; it stays null until Awake runs.
        log = Logger;
        harmony = new HarmonyLib.Harmony("com.torlator.voiceindexfix");
        MethodInfo target = AccessTools.Method(typeof(Naninovel.AutoVoiceResolver), "Resolve", new Type[] { typeof(Naninovel.LocalizableText) });
        // If the method is not found, nothing is patched and resolved paths pass through
        // unchanged.
        if (target == null)
        {
            base.Logger.LogError("Failed to find AutoVoiceResolver.Resolve(LocalizableText).");
            return;
        }

        harmony.Patch(target, postfix: new HarmonyMethod(typeof(AutoVoiceIndexFixPlugin), nameof(PostfixResolve)));
        base.Logger.LogInfo("Auto voice index aliases installed: " + VoiceAliases.Count);
    }

    private void OnDestroy()
    {
        if (harmony != null)
            harmony.UnpatchSelf();
    }

    private static void PostfixResolve(ref string __result)
    {
        string original = __result;
        // A null result or a path without an alias is left as the game returned it.
        if (original == null || !VoiceAliases.TryGetValue(original, out string replacement))
            return;

        __result = replacement;
        lock (loggedAliases)
        {
            if (loggedAliases.Add(original))
                log?.LogInfo("Remapped missing auto voice to shipped clip: " + original + " -> " + replacement);
        }
    }
}

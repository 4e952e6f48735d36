/*
 * Removes the background actor SD001 and clears its RenderTexture, and clears portrait
 * RenderTextures under the ADV text printer, whenever a game load, state reset or script command
 * makes an SD overlay stale. A load start or reset increments loadGeneration, turns blocking on
 * and cleans up at once. The deserialize task and the load-finished reconcile, which runs one
 * frame later, then decide from the loaded state whether SD001 should stay visible. While
 * blockUnexpectedSd is set, a sweep coroutine keeps removing SD001 for up to 120 frames. Script
 * commands that show or hide SD001 turn blocking off or on, and the generation counter makes
 * coroutines from an earlier load quit.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Naninovel;
using Naninovel.Commands;

[BepInPlugin("com.torlator.sdoverlaycleanup", "SD Overlay State Cleanup", "1.9.0")]
public sealed class SDOverlayStateCleanupPlugin : NaninovelPlugin
{
    /// <summary>
    /// Matched case-insensitively against background actor ids, GameObject names and hide-command
    /// ids. Texture names use the separate prefix rule in IsSdTextureName.
    /// </summary>
    private const string SdActorId = "SD001";
    private ManualLogSource log;
    private IStateManager stateManager;
    private IBackgroundManager backgroundManager;
    private IScriptPlayer scriptPlayer;
    private IScriptManager scriptManager;
    /// <summary>
    /// At most one reconcile and one sweep run at a time; the handles are kept so a new load, a
    /// reset or OnDestroy can stop them.
    /// </summary>
    private Coroutine reconcileCoroutine;
    private Coroutine blockedCleanupCoroutine;
    /// <summary>
    /// Script path captured at load start, before the load moves the playback spot; it is compared
    /// with the target script's path to detect a cross-script load.
    /// </summary>
    private string loadOriginScriptPath;
    /// <summary>
    /// Incremented on every load start and reset. Coroutines capture it when they start and stop
    /// once it changes, so work from an earlier load cannot act after a newer one.
    /// </summary>
    private int loadGeneration;
    /// <summary>
    /// True between load start and load finish; SD001 actor-added events are ignored during this
    /// window.
    /// </summary>
    private bool loadInProgress;
    /// <summary>
    /// While true, sweeps may run and a re-added SD001 is removed. It is cleared only when the
    /// loaded state or a script command shows SD001 as visible.
    /// </summary>
    private bool blockUnexpectedSd;
    private bool deserializeTaskRegistered;
    /// <summary>
    /// Prevents double subscription and tells OnDestroy whether there are handlers to remove.
    /// </summary>
    private bool subscribed;

    void Awake()
    {
        log = Logger;
        // Subscription is deferred and happens only when WaitNaninovelThenPatch invokes the
        // callback.
        StartCoroutine(WaitNaninovelThenPatch(SubscribeStateEvents));
    }

    void SubscribeStateEvents()
    {
        if (subscribed)
            return;

        // All four lookups run before any event is attached, so a throw here leaves nothing
        // half-subscribed and subscribed stays false.
        if (!Engine.TryGetService(out stateManager) || stateManager == null)
            throw new InvalidOperationException("Naninovel state manager is not available yet.");

        if (!Engine.TryGetService(out backgroundManager) || backgroundManager == null)
            throw new InvalidOperationException("Naninovel background manager is not available yet.");

        if (!Engine.TryGetService(out scriptPlayer) || scriptPlayer == null)
            throw new InvalidOperationException("Naninovel script player is not available yet.");

        if (!Engine.TryGetService(out scriptManager) || scriptManager == null)
            throw new InvalidOperationException("Naninovel script manager is not available yet.");

        stateManager.OnGameLoadStarted += HandleGameLoadStarted;
        stateManager.OnGameLoadFinished += HandleGameLoadFinished;
        stateManager.OnResetStarted += HandleResetStarted;
        backgroundManager.OnActorAdded += HandleBackgroundActorAdded;
        scriptPlayer.OnCommandExecutionStart += HandleCommandExecutionStart;

        // The flag is recorded so OnDestroy removes the deserialize task only if it was added.
        stateManager.AddOnGameDeserializeTask(
            HandleGameStateDeserialized);
        deserializeTaskRegistered = true;
        subscribed = true;

        log.LogInfo("SD and portrait RenderTexture cleanup installed.");
    }

    void OnDestroy()
    {
        // Coroutines are stopped even when subscription never completed; the early return below
        // only skips unsubscribing.
        if (reconcileCoroutine != null)
        {
            StopCoroutine(reconcileCoroutine);
            reconcileCoroutine = null;
        }

        StopBlockedCleanupSweep();

        if (!subscribed || stateManager == null)
            return;

        if (deserializeTaskRegistered)
        {
            stateManager.RemoveOnGameDeserializeTask(
                HandleGameStateDeserialized);
            deserializeTaskRegistered = false;
        }

        stateManager.OnGameLoadStarted -= HandleGameLoadStarted;
        stateManager.OnGameLoadFinished -= HandleGameLoadFinished;
        stateManager.OnResetStarted -= HandleResetStarted;

        if (backgroundManager != null)
            backgroundManager.OnActorAdded -= HandleBackgroundActorAdded;
        if (scriptPlayer != null)
            scriptPlayer.OnCommandExecutionStart -= HandleCommandExecutionStart;

        subscribed = false;
    }

    /// <summary>
    /// Decides SD visibility from the deserialized state. The serialized SD001 visibility is
    /// trusted unless the target lies in a different script from the one playing at load start; in
    /// that case the SD commands up to the target spot decide. Example: a load from script A into
    /// script B, where B's saved state has SD001 visible but the last SD command before the target
    /// is a hide, leads to cleanup and blocking.
    /// </summary>
    private Naninovel.UniTask HandleGameStateDeserialized(Naninovel.GameStateMap state)
    {
        // A null state or missing spot becomes Invalid. Its text is then "empty/reset state" and
        // targetScriptPath is null, which disables the cross-script check.
        var target = state?.PlaybackSpot ?? Naninovel.PlaybackSpot.Invalid;
        var targetText = target.Valid ? target.ScriptPath + "@" + FormatSpot(target) : "empty/reset state";
        var targetScriptPath = target.Valid ? target.ScriptPath : null;
        var hasDifferentScriptTarget = !string.IsNullOrEmpty(loadOriginScriptPath) &&
            !string.IsNullOrEmpty(targetScriptPath) &&
            !string.Equals(loadOriginScriptPath, targetScriptPath, StringComparison.OrdinalIgnoreCase);
        var targetWantsVisibleSd = LoadedStateWantsVisibleSd(state, out _);
        var loadedWantsVisibleSd = targetWantsVisibleSd;
        // Entered only when the state says visible, so the script check can only turn visible into
        // hidden. If the script cannot be inspected, the serialized value stands.
        if (targetWantsVisibleSd && hasDifferentScriptTarget &&
            TryGetScriptSdVisibility(state, out var scriptVisible, out _))
        {
            loadedWantsVisibleSd = scriptVisible;
        }

        if (loadedWantsVisibleSd)
        {
            blockUnexpectedSd = false;
            StopBlockedCleanupSweep();
        }
        else
        {
            blockUnexpectedSd = true;
            // Cleans up immediately and then starts a sweep to catch SD001 being recreated in
            // later frames.
            CleanupSdOverlay("post-deserialize:" + targetText);
            StartBlockedCleanupSweep("post-deserialize:" + targetText);
        }

        // With clearAll false, portrait textures of characters that are visible in the loaded
        // state are kept.
        ClearStalePortraitRenderTextures(state, clearAll: false);
        // All work is synchronous, so an already-completed task is returned.
        return Naninovel.UniTask.CompletedTask;
    }

    private void HandleGameLoadStarted(GameSaveLoadArgs args)
    {
        // The new generation makes any sweep or reconcile from a previous load exit at its next
        // check.
        loadGeneration++;
        loadInProgress = true;
        blockUnexpectedSd = true;
        StopBlockedCleanupSweep();
        if (reconcileCoroutine != null)
        {
            StopCoroutine(reconcileCoroutine);
            reconcileCoroutine = null;
        }

        loadOriginScriptPath = GetCurrentScriptPath();
        CleanupSdOverlay("load-start:" + args.SlotId);
        // No loaded state exists yet, so every matching portrait texture is cleared.
        ClearStalePortraitRenderTextures(state: null, clearAll: true);
    }

    private void HandleGameLoadFinished(GameSaveLoadArgs args)
    {
        // Cleared before the reconcile starts so that SD001 actor-added events count again from
        // here on.
        loadInProgress = false;

        if (reconcileCoroutine != null)
            StopCoroutine(reconcileCoroutine);

        // The state, generation and origin path are copied now so the coroutine judges this load
        // even if the fields change before it runs.
        var loadedState = stateManager.LastGameState;
        var generation = loadGeneration;
        var originScriptPath = loadOriginScriptPath;
        reconcileCoroutine = StartCoroutine(
            ReconcileLoadedState(args, loadedState, generation, originScriptPath));
    }

    /// <summary>
    /// Behaves like a load start, except loadInProgress is false, so actor-added events are handled
    /// at once and a sweep begins right away.
    /// </summary>
    private void HandleResetStarted()
    {
        loadGeneration++;
        loadInProgress = false;
        blockUnexpectedSd = true;
        StopBlockedCleanupSweep();

        if (reconcileCoroutine != null)
        {
            StopCoroutine(reconcileCoroutine);
            reconcileCoroutine = null;
        }

        CleanupSdOverlay("state-reset/scene-jump");
        ClearStalePortraitRenderTextures(state: null, clearAll: true);
        StartBlockedCleanupSweep("state-reset/scene-jump");
    }

    private IEnumerator ReconcileLoadedState(
        GameSaveLoadArgs args,
        GameStateMap loadedState,
        int generation,
        string originScriptPath)
    {
        // Give one frame of our own, then decide whether SD001 belongs to the target spot.
        yield return null;
        // The handle is cleared at the coroutine's first resume so that later Stop calls don't
        // target a finished coroutine.
        reconcileCoroutine = null;

        // A newer load or reset happened during the yielded frame, so this result is discarded.
        if (generation != loadGeneration)
            yield break;

        var loadedBacksVisibleSd = LoadedStateWantsVisibleSd(loadedState, out var loadedReason);
        var target = loadedState?.PlaybackSpot ?? Naninovel.PlaybackSpot.Invalid;
        var targetScriptPath = target.Valid ? target.ScriptPath : null;
        var hasDifferentScriptTarget = !string.IsNullOrEmpty(originScriptPath) &&
            !string.IsNullOrEmpty(targetScriptPath) &&
            !string.Equals(originScriptPath, targetScriptPath, StringComparison.OrdinalIgnoreCase);
        var wantsVisibleSd = loadedBacksVisibleSd;
        var scriptDecisionReason = string.Empty;
        // Applies the same cross-script rule as HandleGameStateDeserialized, but on LastGameState
        // after the load has finished.
        if (loadedBacksVisibleSd && hasDifferentScriptTarget &&
            TryGetScriptSdVisibility(loadedState, out var scriptVisible, out scriptDecisionReason))
        {
            wantsVisibleSd = scriptVisible;
        }

        if (wantsVisibleSd)
        {
            blockUnexpectedSd = false;
            StopBlockedCleanupSweep();
            yield break;
        }

        // Keep blocking late SD actor recreation after a clean/stale load.
        blockUnexpectedSd = true;
        // The reason text distinguishes a serialized SD001 that the script overrides from a state
        // that never showed SD001; it is used only for logging.
        var reason = loadedBacksVisibleSd
            ? "stale serialized SD, " + scriptDecisionReason
            : loadedReason;
        CleanupSdOverlay(
            "load-finished:" + args.SlotId + ", " + reason);
        StartBlockedCleanupSweep("load-finished:" + args.SlotId);
    }

    /// <summary>
    /// Reacts only to SD001, and only outside a load while blocking is on. The sweep it starts
    /// waits a frame before its first removal.
    /// </summary>
    private void HandleBackgroundActorAdded(string actorId)
    {
        if (!string.Equals(actorId, SdActorId, StringComparison.OrdinalIgnoreCase))
            return;

        if (loadInProgress)
            return;

        if (!blockUnexpectedSd)
            return;

        // Do not hide the newly re-added actor inside its OnActorAdded callback.
        // Remove it from a later frame.
        log.LogWarning("Blocked unexpected late SD actor recreation: actor=" + actorId);
        StartBlockedCleanupSweep("unexpected-actor-added:" + actorId);
    }

    /// <summary>
    /// Example: "back id:SD001 appearance:X" with no visibility gives hasVisibility false and a
    /// non-empty appearance, so blocking is lifted. "visible:false" turns blocking on, and an SD001
    /// back command with neither value changes nothing. HideAllActors blocks regardless of which
    /// actors it targets.
    /// </summary>
    private void HandleCommandExecutionStart(Command command)
    {
        if (command is ModifyBackground modifyBackground &&
            TryGetSdModifyRequest(modifyBackground, out var hasVisibility, out var visible,
                out var appearance))
        {
            // Explicit visibility wins; otherwise a non-empty appearance counts as showing SD001.
            if (hasVisibility ? visible : !string.IsNullOrEmpty(appearance))
            {
                blockUnexpectedSd = false;
                StopBlockedCleanupSweep();
            }
            else if (hasVisibility && !visible)
            {
                blockUnexpectedSd = true;
                StartBlockedCleanupSweep("script-back-hide@" + FormatSpot(command.PlaybackSpot));
            }
            return;
        }

        if (command is HideActors hideActors && ContainsSdActor(hideActors.ActorIds))
        {
            blockUnexpectedSd = true;
            StartBlockedCleanupSweep("script-hide@" + FormatSpot(command.PlaybackSpot));
        }
        else if (command is HideAllActors)
        {
            blockUnexpectedSd = true;
            StartBlockedCleanupSweep("script-hideAll@" + FormatSpot(command.PlaybackSpot));
        }
    }

    /// <summary>
    /// A command without an Id targets "MainBackground", so only an explicit SD001 id matches. The
    /// appearance comes from Appearance first, then from the AppearanceAndTransition name. The
    /// method returns true whenever the id matches, even if it has no other parameters.
    /// </summary>
    private static bool TryGetSdModifyRequest(ModifyBackground command, out bool hasVisibility,
        out bool visible, out string appearance)
    {
        hasVisibility = false;
        visible = false;
        appearance = null;
        if (command == null)
            return false;
        var actorId = command.Id != null && command.Id.HasValue ? command.Id.Value : "MainBackground";
        if (!string.Equals(actorId, SdActorId, StringComparison.OrdinalIgnoreCase))
            return false;

        if (command.Appearance != null && command.Appearance.HasValue)
            appearance = command.Appearance.Value;
        else if (command.AppearanceAndTransition != null && command.AppearanceAndTransition.HasValue)
            appearance = command.AppearanceAndTransition.Name;

        if (command.Visible != null && command.Visible.HasValue)
        {
            hasVisibility = true;
            visible = command.Visible.Value;
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless blocking is on. It restarts any running sweep, so only one runs at a
    /// time, and passes the current generation to it.
    /// </summary>
    private void StartBlockedCleanupSweep(string source)
    {
        if (!blockUnexpectedSd)
            return;

        StopBlockedCleanupSweep();
        blockedCleanupCoroutine = StartCoroutine(BlockUnexpectedSdSweep(source, loadGeneration));
    }

    private void StopBlockedCleanupSweep()
    {
        if (blockedCleanupCoroutine == null)
            return;
        StopCoroutine(blockedCleanupCoroutine);
        blockedCleanupCoroutine = null;
    }

    /// <summary>
    /// Yields one frame so that no removal happens inside an OnActorAdded callback. It then checks
    /// SD001 each frame for 120 frames and cleans up when the actor exists or on a checkpoint
    /// frame, which also catches orphan objects and texture leftovers. It ends early once blocking
    /// is lifted or the generation moves on.
    /// </summary>
    private IEnumerator BlockUnexpectedSdSweep(string source, int generation)
    {
        yield return null;
        const int lastFrame = 120;
        for (var frame = 0; frame < lastFrame; frame++)
        {
            if (!blockUnexpectedSd || generation != loadGeneration)
                break;

            var exists = false;
            // A failed existence check is logged and treated as absent, so only checkpoint frames
            // clean up that frame.
            try { exists = backgroundManager != null && backgroundManager.ActorExists(SdActorId); }
            catch (Exception ex) { log.LogWarning("Failed to inspect SD actor during cleanup sweep: " + ex.Message); }

            if (exists || IsCleanupCheckpoint(frame))
                CleanupSdOverlay(source + ", frame=" + frame);

            yield return null;
        }

        // Reached after a natural finish and after a break; a sweep stopped from outside never
        // gets here.
        blockedCleanupCoroutine = null;
    }

    /// <summary>
    /// The checkpoints roughly double up to 64, plus the last frame, 119. At frame 5, for example,
    /// cleanup runs only if SD001 exists.
    /// </summary>
    private static bool IsCleanupCheckpoint(int frame)
    {
        return frame == 0 || frame == 1 || frame == 2 || frame == 4 || frame == 8 ||
               frame == 16 || frame == 32 || frame == 64 || frame == 119;
    }

    /// <summary>
    /// Prefers the playback spot's script path and falls back to the played script's path; the
    /// result may be null.
    /// </summary>
    private string GetCurrentScriptPath()
    {
        if (scriptPlayer != null && scriptPlayer.PlaybackSpot.Valid &&
            !string.IsNullOrEmpty(scriptPlayer.PlaybackSpot.ScriptPath))
            return scriptPlayer.PlaybackSpot.ScriptPath;
        return scriptPlayer?.PlayedScript?.Path;
    }

    /// <summary>
    /// Returns the Visible flag that SD001 has in the serialized background state. Any missing
    /// level (state, background state or SD001 entry) gives false, and the reason is used only for
    /// logging.
    /// </summary>
    private static bool LoadedStateWantsVisibleSd(GameStateMap state, out string reason)
    {
        if (state == null)
        {
            reason = "no loaded game state";
            return false;
        }

        var backgroundState = state.GetState<BackgroundManager.GameState>();
        if (backgroundState == null)
        {
            reason = "no background state";
            return false;
        }

        BackgroundState sdState;
        if (!backgroundState.ActorsMap.TryGetValue(SdActorId, out sdState) || sdState == null)
        {
            reason = "target state has no SD001";
            return false;
        }

        reason = "targetVisible=" + sdState.Visible + ", appearance=" + (sdState.Appearance ?? string.Empty);
        return sdState.Visible;
    }

    /// <summary>
    /// Replays, in order, the commands of the target script that sit at or before the target spot;
    /// the last relevant command wins. Returns false only when the state, spot or script is
    /// unavailable. It returns true with visible false when no SD command precedes the target
    /// ("none before target").
    /// </summary>
    private bool TryGetScriptSdVisibility(GameStateMap state, out bool visible, out string reason)
    {
        visible = false;
        if (state == null)
        {
            reason = "target game state is null";
            return false;
        }

        var target = state.PlaybackSpot;
        if (!target.Valid)
        {
            reason = "target playback spot is invalid";
            return false;
        }

        var script = GetLoadedTargetScript(target.ScriptPath);
        if (script == null)
        {
            reason = "target script is not loaded: " + target.ScriptPath;
            return false;
        }

        var lastRelevant = "none before target";
        foreach (var command in script.ExtractCommands())
        {
            // If reading ShouldExecute throws, the exception is swallowed and the command is still
            // evaluated.
            if (command == null || !IsAtOrBefore(command.PlaybackSpot, target))
                continue;

            // Do not let a ShouldExecute=false SD001 command mask the still-visible overlay.
            try { if (!command.ShouldExecute) continue; } catch { }

            if (command is ModifyBackground modifyBackground &&
                string.Equals(modifyBackground.Id != null && modifyBackground.Id.HasValue ? modifyBackground.Id.Value : "MainBackground",
                    SdActorId, StringComparison.OrdinalIgnoreCase))
            {
                string appearance = null;
                if (modifyBackground.Appearance != null && modifyBackground.Appearance.HasValue)
                    appearance = modifyBackground.Appearance.Value;
                else if (modifyBackground.AppearanceAndTransition != null &&
                         modifyBackground.AppearanceAndTransition.HasValue)
                    appearance = modifyBackground.AppearanceAndTransition.Name;

                // Mirrors the command hook, except that with neither visibility nor appearance the
                // running value is left unchanged.
                if (modifyBackground.Visible != null && modifyBackground.Visible.HasValue)
                    visible = modifyBackground.Visible.Value;
                else if (!string.IsNullOrEmpty(appearance))
                    visible = true;

                lastRelevant = "back@" + FormatSpot(command.PlaybackSpot) +
                    ", appearance=" + (appearance ?? string.Empty) +
                    ", visible=" + visible;
            }
            else if (command is HideActors hideActors && ContainsSdActor(hideActors.ActorIds))
            {
                visible = false;
                lastRelevant = "hide@" + FormatSpot(command.PlaybackSpot);
            }
            else if (command is HideAllActors)
            {
                visible = false;
                lastRelevant = "hideAll@" + FormatSpot(command.PlaybackSpot);
            }
        }

        reason = "script=" + target.ScriptPath +
            ", target=" + FormatSpot(target) +
            ", lastSD=" + lastRelevant;
        return true;
    }

    /// <summary>
    /// Reuses the currently played script when its path matches, otherwise a script the loader
    /// already holds. It never triggers a load and returns null when the script is absent or
    /// inspection throws.
    /// </summary>
    private Script GetLoadedTargetScript(string scriptPath)
    {
        var played = scriptPlayer?.PlayedScript;
        if (played != null && string.Equals(played.Path, scriptPath, StringComparison.OrdinalIgnoreCase))
            return played;

        try
        {
            var loader = scriptManager?.ScriptLoader;
            if (loader != null && loader.IsLoaded(scriptPath))
                return loader.GetLoaded(scriptPath)?.Object;
        }
        catch (Exception ex)
        {
            log.LogWarning("Failed to inspect loaded target script '" + scriptPath + "': " + ex.Message);
        }
        return null;
    }

    private static bool IsAtOrBefore(PlaybackSpot commandSpot, PlaybackSpot targetSpot)
    {
        if (!commandSpot.Valid)
            return false;
        if (commandSpot.LineIndex < targetSpot.LineIndex)
            return true;
        if (commandSpot.LineIndex > targetSpot.LineIndex)
            return false;
        return commandSpot.InlineIndex <= targetSpot.InlineIndex;
    }

    /// <summary>
    /// Compares each listed id case-insensitively; a null parameter or list gives false.
    /// </summary>
    private static bool ContainsSdActor(StringListParameter actorIds)
    {
        if (actorIds == null)
            return false;

        var values = actorIds.ToReadOnlyList();
        if (values == null)
            return false;

        for (var i = 0; i < values.Count; i++)
        {
            if (string.Equals(values[i], SdActorId, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Used only to build log and reason text.
    /// </summary>
    private static string FormatSpot(PlaybackSpot spot)
    {
        return spot.Valid ? "line=" + spot.LineNumber + ",inline=" + spot.InlineIndex : "invalid";
    }

    /// <summary>
    /// The actor is hidden before removal. If removal fails, it is logged and the orphan scan and
    /// texture clear still run.
    /// </summary>
    private void CleanupSdOverlay(string source)
    {
        // Remove the managed actor first, then scan Unity objects for leftover SD renderers.
        try
        {
            if (backgroundManager != null && backgroundManager.ActorExists(SdActorId))
            {
                var actor = backgroundManager.GetActor(SdActorId);
                if (actor != null)
                    actor.Visible = false;
                backgroundManager.RemoveActor(SdActorId);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning("Failed to remove managed SD overlay at " + source + ": " + ex.Message);
        }

        // The destroyed-object count and the renderer count are not used here.
        DisableOrphanSdObjects(out _);
        ClearSdRenderTexture(source);
    }

    /// <summary>
    /// Looks up the RenderTexture in SD001's background metadata. It is created first if needed, so
    /// Clear has storage to write to; with no texture, nothing happens.
    /// </summary>
    private void ClearSdRenderTexture(string source)
    {
        try
        {
            var backgroundsConfiguration = Engine.GetConfiguration<BackgroundsConfiguration>();
            var metadata = backgroundsConfiguration?.GetMetadataOrDefault(SdActorId);
            var texture = metadata?.RenderTexture;
            if (texture == null)
                return;

            if (!texture.IsCreated())
                texture.Create();

            TextureUtils.Clear(texture);
        }
        catch (Exception ex)
        {
            log.LogWarning("Failed to clear SD RenderTexture at " + source + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Scans RawImages in loaded scenes whose hierarchy path lies under the ADV printer. The SD
    /// object is skipped, and each RenderTexture is cleared once even if several images share it.
    /// With clearAll false, textures of characters visible in the given state are kept.
    /// </summary>
    private void ClearStalePortraitRenderTextures(GameStateMap state, bool clearAll)
    {
        try
        {
            var visibleCharacterIds = GetVisibleCharacterIds(state);
            var charactersConfiguration = Engine.GetConfiguration<CharactersConfiguration>();
            if (charactersConfiguration == null)
                return;

            var visibleTextureIds = new HashSet<int>();
            if (!clearAll)
            {
                foreach (var characterId in visibleCharacterIds)
                {
                    var metadata = charactersConfiguration.GetMetadataOrDefault(characterId);
                    var texture = metadata?.RenderTexture;
                    if (texture)
                        visibleTextureIds.Add(texture.GetInstanceID());
                }
            }

            var clearedTextureIds = new HashSet<int>();
            var rawImages = Resources.FindObjectsOfTypeAll(typeof(RawImage));
            if (rawImages == null)
                return;

            foreach (var obj in rawImages)
            {
                var rawImage = obj as RawImage;
                if (!rawImage || !rawImage.gameObject)
                    continue;
                // FindObjectsOfTypeAll also returns assets and prefabs; those have no valid scene
                // and are skipped.
                if (!rawImage.gameObject.scene.IsValid())
                    continue;

                var path = GetHierarchyPath(rawImage.transform);
                // The leading and trailing slashes require UI to have a parent and the image to
                // sit below MyADV. Example: "Root/UI/TextPrinter/MyADV/Portrait" matches, while
                // "UI/TextPrinter/MyADV/Portrait" does not.
                if (path.IndexOf("/UI/TextPrinter/MyADV/", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                if (string.Equals(rawImage.gameObject.name, "SD", StringComparison.OrdinalIgnoreCase))
                    continue; // SD overlay is handled by the explicit SD cleanup.

                var texture = rawImage.texture as RenderTexture;
                if (!texture)
                    continue;
                if (!clearAll && visibleTextureIds.Contains(texture.GetInstanceID()))
                    continue; // Keep currently visible characters.
                // Add returns false for a texture that was already cleared through another
                // RawImage.
                if (!clearedTextureIds.Add(texture.GetInstanceID()))
                    continue;

                if (!texture.IsCreated())
                    texture.Create();
                TextureUtils.Clear(texture);
            }
        }
        catch (Exception ex)
        {
            log.LogWarning("Failed to clear portrait RenderTextures: " + ex.Message);
        }
    }

    /// <summary>
    /// The set ignores case, to match the metadata lookups, and is empty when there is no state or
    /// no character state.
    /// </summary>
    private static HashSet<string> GetVisibleCharacterIds(GameStateMap state)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (state == null)
            return result;

        var characterState = state.GetState<CharacterManager.GameState>();
        if (characterState == null)
            return result;

        foreach (var pair in characterState.ActorsMap)
        {
            if (pair.Value != null && pair.Value.Visible)
                result.Add(pair.Key);
        }
        return result;
    }

    /// <summary>
    /// Names are collected leaf-first and then reversed, giving a root-first path such as
    /// "Canvas/UI/TextPrinter".
    /// </summary>
    private static string GetHierarchyPath(Transform transform)
    {
        var parts = new List<string>();
        for (var current = transform; current != null; current = current.parent)
            parts.Add(current.name);
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    /// <summary>
    /// Runs two passes. It returns the number of GameObjects named SD001 that were destroyed and
    /// reports destroyed SD renderers through the out value. processedIds ensures that an object
    /// found by both passes is handled once. SetActive(false) hides the object immediately, since
    /// Destroy takes effect only after the current frame.
    /// </summary>
    private static int DisableOrphanSdObjects(out int sdRendererCount)
    {
        var removed = 0;
        sdRendererCount = 0;
        var processedIds = new HashSet<int>();

        // 1) Exact actor-id GameObjects such as SD001, including inactive orphan copies.
        var objects = Resources.FindObjectsOfTypeAll(typeof(GameObject));
        if (objects != null)
        {
            foreach (var obj in objects)
            {
                var go = obj as GameObject;
                if (!go)
                    continue;
                if (!string.Equals(go.name, SdActorId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!go.scene.IsValid())
                    continue;

                processedIds.Add(go.GetInstanceID());
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                removed++;
            }
        }

        // 2) TransitionalRenderer objects whose main or transition texture is an SD texture.
        var renderers = Resources.FindObjectsOfTypeAll(typeof(TransitionalRenderer));
        if (renderers == null)
            return removed;

        foreach (var obj in renderers)
        {
            var renderer = obj as TransitionalRenderer;
            if (!renderer || !renderer.gameObject)
                continue;
            if (!renderer.gameObject.scene.IsValid())
                continue;

            var go = renderer.gameObject;
            if (processedIds.Contains(go.GetInstanceID()))
                continue;

            Texture mainTexture = null;
            Texture transitionTexture = null;
            // If reading either texture throws, it stays null, and a null texture never counts as
            // SD.
            try
            {
                mainTexture = renderer.MainTexture;
                transitionTexture = renderer.TransitionTexture;
            }
            catch
            {
            }

            var mainName = mainTexture ? mainTexture.name : null;
            var transitionName = transitionTexture ? transitionTexture.name : null;
            var isSdRenderer = IsSdTextureName(mainName) || IsSdTextureName(transitionName);
            if (!isSdRenderer)
                continue;

            processedIds.Add(go.GetInstanceID());
            renderer.enabled = false;
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            sdRendererCount++;
        }

        return removed;
    }

    /// <summary>
    /// Needs the "SD" prefix in any case followed by a digit. Example: "SD001" and "sd7x" match,
    /// while "SDA1" and "SD" do not.
    /// </summary>
    private static bool IsSdTextureName(string textureName)
    {
        return !string.IsNullOrEmpty(textureName) &&
               textureName.Length > 2 &&
               textureName.StartsWith("SD", StringComparison.OrdinalIgnoreCase) &&
               char.IsDigit(textureName[2]);
    }
}

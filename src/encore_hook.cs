/*
 * Four BepInEx plugins and a Harmony patch change a Naninovel game's text, fonts, images, videos
 * and speaker names at runtime. The font plugin loads a TextMeshPro font from an asset bundle
 * beside the plugin and applies it to each text object just before its text is set. The image
 * plugin indexes replacement files by base name and hooks the resource loaders it finds through
 * the actor managers and the character manager's avatar loader. When one of those loaders loads a
 * texture, the plugin overwrites the pixels in place; when it loads a video clip, it queues a swap
 * that is retried until a VideoPlayer using that clip is found or one second passes. Name and
 * UI-text replacement change a string only when the whole string matches a dictionary key,
 * ignoring case.
 */
using BepInEx;
using HarmonyLib;
using Naninovel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Resources = UnityEngine.Resources;

/// <summary>
/// Loads the replacement font once in Awake and keeps it in a static field, so the Harmony prefix,
/// which has no instance, can reach it.
/// </summary>
[BepInPlugin("com.torlator.nanifontswap", "Naninovel_font_change", "1.0.0")]
public class NaninovelFontSwap : BepInEx.BaseUnityPlugin
{
    private HarmonyLib.Harmony harmony;
    /// <summary>
    /// Guards the patch step within this instance's Awake, so patches are applied at most once per
    /// plugin object.
    /// </summary>
    private bool patched;
    /// <summary>
    /// Stays null when the bundle file or the asset is missing; ForceApplyFont then does nothing,
    /// so text keeps its original font.
    /// </summary>
    internal static TMPro.TMP_FontAsset CnFont;

    private void Awake()
    {
        harmony = new HarmonyLib.Harmony("com.torlator.nanifontswap");
        // The font is loaded before patching so the prefix can use it from the first text
        // assignment.
        LoadCnFontFromBundle();
        if (patched) return;
        patched = true;
        harmony.PatchAll(typeof(NaninovelFontSwap));
    }

    private void LoadCnFontFromBundle()
    {
        // The bundle must sit in the same folder as the plugin DLL, under the exact name fonts_cn
        // with no extension.
        string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "fonts_cn");
        if (!File.Exists(bundlePath)) return;
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null) return;

        // The asset is looked up by its plain name first and then with the .asset suffix, so
        // either naming inside the bundle works.
        CnFont = bundle.LoadAsset<TMPro.TMP_FontAsset>("思源黑体 SDF")
              ?? bundle.LoadAsset<TMPro.TMP_FontAsset>("思源黑体 SDF.asset");
    }

    /// <summary>
    /// Points a text component at the replacement font and that font's material, then rebuilds its
    /// mesh. Any exception is swallowed so that a failure here never blocks the text assignment
    /// that called it.
    /// </summary>
    internal static void ForceApplyFont(TMPro.TMP_Text t)
    {
        try
        {
            if (t == null || CnFont == null) return;
            // Each property is assigned only when it differs, so texts that already use the font
            // and material are not changed again on every text update.
            if (t.font != CnFont) t.font = CnFont;
            if (CnFont.material != null && t.fontSharedMaterial != CnFont.material)
                t.fontSharedMaterial = CnFont.material;
            // The first argument (ignoreActiveState) set to true rebuilds even inactive objects;
            // the second, false, skips a forced reparse of the text.
            t.ForceMeshUpdate(true, false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs before every assignment to TMP_Text.text, so the font is switched before the new string
    /// is laid out. The value parameter is not changed here.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    private static class Patch_TMP_Text_set_text
    {
        private static MethodBase TargetMethod()
            => HarmonyLib.AccessTools.PropertySetter(typeof(TMPro.TMP_Text), "text");

        private static void Prefix(TMPro.TMP_Text __instance, ref string value)
        {
            ForceApplyFont(__instance);
        }
    }
}

/// <summary>
/// Replacement roots, maps and video reflection are set up in Awake; resource-loader subscription
/// is deferred by passing Subscribe to WaitNaninovelThenPatch.
/// </summary>
[BepInPlugin("com.torlator.replaceimage", "Replace Image", "1.1.0")]
public class ReplaceImagePlugin : NaninovelPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ReplaceImagePlugin Instance;

    /// <summary>
    /// Keys are file names without their extension, matched ignoring case. A later file with the
    /// same base name in the folder tree overwrites the earlier entry.
    /// </summary>
    private readonly Dictionary<string, string> imageByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> videoByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records keys such as "image:name:Foo" already reported as misses, so each miss is logged
    /// once.
    /// </summary>
    private readonly HashSet<string> missLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Instance IDs of textures already overwritten, so a texture that loads again is not re-read
    /// from disk.
    /// </summary>
    private readonly HashSet<int> replacedTextureIds = new HashSet<int>();
    /// <summary>
    /// Identity hash codes of loaders already hooked, so reaching the same loader from several
    /// managers subscribes it only once.
    /// </summary>
    private readonly HashSet<int> subscribedLoaderIds = new HashSet<int>();
    private readonly List<IActorManager> subscribedManagers = new List<IActorManager>();
    /// <summary>
    /// Video swaps waiting for a VideoPlayer that holds their clip; Update drains this list.
    /// </summary>
    private readonly List<PendingVideoSwap> pendingVideoSwaps = new List<PendingVideoSwap>();

    private bool cfgEnable;
    private string cfgImageRoot;
    private bool cfgLogMiss;
    private string resolvedRoot;

    /// <summary>
    /// Unscaled seconds since the last poll; it is reset to zero each time a poll runs.
    /// </summary>
    private float videoPollElapsed;
    /// <summary>
    /// Video types are found by name through reflection, so if the video module is absent they stay
    /// null and video replacement is skipped.
    /// </summary>
    private System.Type videoClipType;
    private System.Type videoPlayerType;
    private PropertyInfo vpClipProp;
    private PropertyInfo vpUrlProp;
    private PropertyInfo vpSourceProp;

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        cfgEnable = true;
        cfgImageRoot = "trans/img";
        cfgLogMiss = false;

        // "trans/img" resolves to <BepInEx plugins folder>/trans/img.
        resolvedRoot = ResolveRoot(cfgImageRoot);
        RebuildIndex();
        ResolveVideoReflection();

        StartCoroutine(WaitNaninovelThenPatch(Subscribe));
    }
    private void Subscribe()
    {
        if (!cfgEnable) return;
        SubscribeActorManagers();
        SubscribeCharacterAvatarLoader();
    }

    /// <summary>
    /// Polls only while swaps are pending. Unscaled time keeps polling when the game's time scale
    /// is 0; at 60 fps (about 0.0167 s a frame) a poll runs about every third frame.
    /// </summary>
    private void Update()
    {
        if (!cfgEnable || pendingVideoSwaps.Count == 0) return;

        videoPollElapsed += Time.unscaledDeltaTime;
        float pollInterval = 0.05f;
        if (videoPollElapsed < pollInterval) return;
        videoPollElapsed = 0f;

        ApplyPendingVideoSwaps();
    }

    /// <summary>
    /// Only the actor-added handlers are detached here; the loader subscriptions are not removed in
    /// this method.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var manager in subscribedManagers)
        {
            try { manager.OnActorAdded -= HandleActorAdded; } catch { }
        }
        subscribedManagers.Clear();
    }

    /// <summary>
    /// An empty or blank setting gives an empty root, which RebuildIndex reports as not found,
    /// leaving both maps empty.
    /// </summary>
    private static string ResolveRoot(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        if (Path.IsPathRooted(raw)) return raw;
        return Path.GetFullPath(Path.Combine(Paths.PluginPath, raw));
    }

    private static bool IsImageExt(string ext)
    {
        return ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsVideoExt(string ext)
    {
        return ext.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
               ext.Equals(".m4v", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike Path.GetFileNameWithoutExtension, this accepts both slash kinds and keeps a
    /// leading-dot name whole: "Chars\\Yuki/Smile.png" gives "Smile", ".png" stays ".png".
    /// </summary>
    private static string FileNameNoExt(string pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName)) return string.Empty;
        string normalized = pathOrName.Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        string name = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
        int dot = name.LastIndexOf('.');
        return dot > 0 ? name.Substring(0, dot) : name;
    }

    /// <summary>
    /// Clearing the miss and replaced-texture sets with the maps means a rebuilt index can log
    /// misses and replace textures again.
    /// </summary>
    private void RebuildIndex()
    {
        imageByName.Clear();
        videoByName.Clear();
        missLogged.Clear();
        replacedTextureIds.Clear();

        if (string.IsNullOrWhiteSpace(resolvedRoot) || !Directory.Exists(resolvedRoot))
        {
            Log.LogWarning("Replacement root not found: " + resolvedRoot);
            return;
        }

        string[] files = Directory.GetFiles(resolvedRoot, "*.*", SearchOption.AllDirectories);
        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            string ext = Path.GetExtension(file);
            string key = Path.GetFileNameWithoutExtension(file);
            // Files such as ".png" have an empty base name and are skipped; files that are neither
            // image nor video are ignored.
            if (string.IsNullOrWhiteSpace(key)) continue;

            if (IsImageExt(ext))
            {
                imageByName[key] = file;
                continue;
            }
            if (IsVideoExt(ext))
            {
                videoByName[key] = file;
            }
        }
    }

    private void ResolveVideoReflection()
    {
        videoClipType = Type.GetType("UnityEngine.Video.VideoClip, UnityEngine.VideoModule");
        videoPlayerType = Type.GetType("UnityEngine.Video.VideoPlayer, UnityEngine.VideoModule");
        if (videoPlayerType == null) return;

        vpClipProp = videoPlayerType.GetProperty("clip", BindingFlags.Public | BindingFlags.Instance);
        vpUrlProp = videoPlayerType.GetProperty("url", BindingFlags.Public | BindingFlags.Instance);
        vpSourceProp = videoPlayerType.GetProperty("source", BindingFlags.Public | BindingFlags.Instance);
    }

    /// <summary>
    /// Each manager is subscribed for future actors, and the appearance loaders of actors that
    /// already exist are hooked right away.
    /// </summary>
    private void SubscribeActorManagers()
    {
        var managers = new List<IActorManager>();
        Engine.FindAllServices(managers);

        for (int i = 0; i < managers.Count; i++)
        {
            IActorManager manager = managers[i];
            if (manager == null) continue;

            try
            {
                // Removing before adding keeps a manager from getting the handler twice if this
                // runs again.
                manager.OnActorAdded -= HandleActorAdded;
                manager.OnActorAdded += HandleActorAdded;
                // The manager is added to the list on every pass through here, so the same manager
                // can appear more than once.
                subscribedManagers.Add(manager);
            }
            catch (Exception)
            {
            }

            var actorIds = new List<string>();
            try { manager.GetAllActorIds(actorIds); } catch { }
            for (int j = 0; j < actorIds.Count; j++)
            {
                AttachLoaderForActor(manager, actorIds[j]);
            }
        }
    }

    /// <summary>
    /// Hooks the loader of the first subscribed manager that reports the new actor, then stops.
    /// </summary>
    private void HandleActorAdded(string actorId)
    {
        if (!cfgEnable || string.IsNullOrWhiteSpace(actorId)) return;

        for (int i = 0; i < subscribedManagers.Count; i++)
        {
            IActorManager manager = subscribedManagers[i];
            try
            {
                if (!manager.ActorExists(actorId)) continue;
                AttachLoaderForActor(manager, actorId);
                break;
            }
            catch { }
        }
    }

    private void AttachLoaderForActor(IActorManager manager, string actorId)
    {
        IResourceLoader loader = null;
        try { loader = manager.GetAppearanceLoader(actorId); } catch { }
        if (loader == null) return;
        SubscribeResourceLoader(loader);
    }

    /// <summary>
    /// The avatar loader is read from a non-public instance field named avatarTextureLoader on the
    /// manager's runtime type. When the service or the field is missing, nothing is hooked.
    /// </summary>
    private void SubscribeCharacterAvatarLoader()
    {
        try
        {
            Naninovel.ICharacterManager cm;
            if (!Naninovel.Engine.TryGetService(out cm) || cm == null) return;

            FieldInfo avatarLoaderField = cm.GetType().GetField("avatarTextureLoader", BindingFlags.Instance | BindingFlags.NonPublic);
            if (avatarLoaderField == null) return;

            IResourceLoader loader = avatarLoaderField.GetValue(cm) as IResourceLoader;
            if (loader != null)
            {
                SubscribeResourceLoader(loader);
            }
        }
        catch (Exception ex)
        {
            Log.LogWarning("Avatar loader subscribe failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Finds the closed IResourceLoader&lt;T&gt; interface the loader implements and calls
    /// SubscribeTypedLoader&lt;T&gt; through reflection with that T. Only the first such interface
    /// is used.
    /// </summary>
    private void SubscribeResourceLoader(IResourceLoader loader)
    {
        int id = RuntimeHelpers.GetHashCode(loader);
        if (!subscribedLoaderIds.Add(id)) return;

        Type[] interfaces = loader.GetType().GetInterfaces();
        for (int i = 0; i < interfaces.Length; i++)
        {
            Type iface = interfaces[i];
            if (!iface.IsGenericType || iface.GetGenericTypeDefinition() != typeof(IResourceLoader<>)) continue;

            Type resourceType = iface.GetGenericArguments()[0];
            MethodInfo method = GetType().GetMethod("SubscribeTypedLoader", BindingFlags.Instance | BindingFlags.NonPublic)
                .MakeGenericMethod(resourceType);
            method.Invoke(this, new object[] { loader });
            return;
        }
    }

    private void SubscribeTypedLoader<T>(IResourceLoader loader) where T : Object
    {
        IResourceLoader<T> typedLoader = loader as IResourceLoader<T>;
        if (typedLoader == null) return;

        // Removing before adding keeps one handler per loader even if this runs twice.
        typedLoader.OnLoaded -= HandleLoadedResource;
        typedLoader.OnLoaded += HandleLoadedResource;
    }

    /// <summary>
    /// Textures are replaced at once, when the load event fires; video clips can only be queued,
    /// because the swap acts on whatever player later holds the clip.
    /// </summary>
    private void HandleLoadedResource<T>(Resource<T> resource) where T : Object
    {
        if (!cfgEnable || resource == null || !resource.Valid || resource.Object == null) return;

        T loaded = resource.Object;
        Texture2D texture = loaded as Texture2D;
        if (texture != null)
        {
            TryReplaceTextureOnLoad(resource.Path, texture);
            return;
        }

        if (videoClipType != null && videoClipType.IsInstanceOfType(loaded))
        {
            TryQueueVideoSwap(resource.Path, loaded);
        }
    }

    private void TryReplaceTextureOnLoad(string resourcePath, Texture2D target)
    {
        // Uses Unity's overloaded bool test, so a destroyed texture is treated as missing as well
        // as null.
        if (!target) return;

        int instanceId = target.GetInstanceID();
        if (replacedTextureIds.Contains(instanceId)) return;

        string file;
        string key;
        if (!TryFindByName(imageByName, resourcePath, target.name, out file, out key, "image")) return;
        // The texture object is kept and only its image data is replaced, so every reference
        // already held by the game shows the new image.
        if (!TryOverwriteTextureInPlace(target, file)) return;

        // Renamed to the matched key, so the texture's name matches the key used to find its
        // replacement.
        target.name = key;
        replacedTextureIds.Add(instanceId);
    }

    private void TryQueueVideoSwap(string resourcePath, Object clipObj)
    {
        if (clipObj == null) return;

        string file;
        string key;
        if (!TryFindByName(videoByName, resourcePath, clipObj.name, out file, out key, "video")) return;

        // The swap gives up after one real-time second; the next line tries it at once in case a
        // player already holds the clip.
        var swap = new PendingVideoSwap
        {
            Clip = clipObj,
            FilePath = file,
            ExpireAt = Time.realtimeSinceStartup + 1.0f
        };
        pendingVideoSwaps.Add(swap);
        ApplyPendingVideoSwaps();
    }

    /// <summary>
    /// Looks up the object's own name first, then the last segment of the resource path. A resource
    /// path of "Backgrounds/Room.png" with an object named "tex_01" tries "tex_01" first, then
    /// "Room".
    /// </summary>
    private bool TryFindByName(Dictionary<string, string> map, string resourcePath, string objectName, out string file, out string key, string kind)
    {
        file = null;
        key = null;

        string fromLoadedName = FileNameNoExt(objectName);
        string fromPath = FileNameNoExt(resourcePath);

        if (!string.IsNullOrEmpty(fromLoadedName) && map.TryGetValue(fromLoadedName, out file))
        {
            key = fromLoadedName;
            return true;
        }

        if (!string.IsNullOrEmpty(fromPath) && map.TryGetValue(fromPath, out file))
        {
            key = fromPath;
            return true;
        }

        if (cfgLogMiss)
        {
            if (!string.IsNullOrEmpty(fromLoadedName) && missLogged.Add(kind + ":name:" + fromLoadedName))
            {
                Log.LogInfo("No replacement " + kind + " for name: " + fromLoadedName);
            }

            if (!string.IsNullOrEmpty(fromPath) && missLogged.Add(kind + ":path:" + fromPath))
            {
                Log.LogInfo("No replacement " + kind + " for basename: " + fromPath);
            }
        }

        return false;
    }

    /// <summary>
    /// Decodes a PNG or JPEG file into the existing texture. LoadImage also resizes the texture to
    /// the image's size, and false keeps it readable.
    /// </summary>
    private bool TryOverwriteTextureInPlace(Texture2D target, string file)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(file);
            // Tries the static ImageConversion.LoadImage first and falls back to the instance
            // Texture2D.LoadImage, so either form of the API works.
            Type conversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (conversionType != null)
            {
                MethodInfo conversionLoad = conversionType.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
                if (conversionLoad != null && (bool)conversionLoad.Invoke(null, new object[] { target, bytes, false }))
                {
                    return true;
                }
            }

            MethodInfo load = typeof(Texture2D).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Instance,
                null, new Type[] { typeof(byte[]), typeof(bool) }, null);
            if (load != null && (bool)load.Invoke(target, new object[] { bytes, false }))
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Log.LogWarning("Texture overwrite failed: " + file + " | " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Walks the queue from the end so that removing an entry does not skip the next one. Expired
    /// swaps and those whose clip is gone are dropped without a match. The search includes inactive
    /// players, because Resources.FindObjectsOfTypeAll returns them too.
    /// </summary>
    private void ApplyPendingVideoSwaps()
    {
        if (videoPlayerType == null || vpClipProp == null || vpUrlProp == null || vpSourceProp == null) return;
        if (pendingVideoSwaps.Count == 0) return;

        Object[] players;
        try
        {
            players = Resources.FindObjectsOfTypeAll(videoPlayerType);
        }
        catch
        {
            return;
        }

        if (players == null || players.Length == 0) return;

        float now = Time.realtimeSinceStartup;
        for (int s = pendingVideoSwaps.Count - 1; s >= 0; s--)
        {
            PendingVideoSwap swap = pendingVideoSwaps[s];
            if (swap == null || swap.Clip == null || now > swap.ExpireAt)
            {
                pendingVideoSwaps.RemoveAt(s);
                continue;
            }

            bool matched = false;
            for (int i = 0; i < players.Length; i++)
            {
                Object player = players[i];
                if (player == null) continue;

                Object currentClip = null;
                try
                {
                    currentClip = vpClipProp.GetValue(player, null) as Object;
                }
                catch { }

                // Players are matched by object identity, not by clip name.
                if (!ReferenceEquals(currentClip, swap.Clip)) continue;

                try
                {
                    object urlSource = Enum.ToObject(vpSourceProp.PropertyType, 1); // VideoSource.Url
                    vpSourceProp.SetValue(player, urlSource, null);
                    vpClipProp.SetValue(player, null, null);
                    string uri = "file:///" + swap.FilePath.Replace("\\", "/");
                    vpUrlProp.SetValue(player, uri, null);
                    Log.LogInfo("Replaced video player url: " + swap.FilePath);
                    matched = true;
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Video url swap failed: " + ex.Message);
                    // If a player throws, the next matching player is tried; after the first
                    // success the loop stops, so each swap changes one player.
                    continue;
                }
                break;
            }

            if (matched)
            {
                pendingVideoSwaps.RemoveAt(s);
            }
        }
    }

    /// <summary>
    /// Holds one queued swap: the clip to look for, the replacement file, and the real-time
    /// deadline.
    /// </summary>
    private sealed class PendingVideoSwap
    {
        public Object Clip;
        public string FilePath;
        public float ExpireAt;
    }
}

/// <summary>
/// Patches the character manager's author-name lookup to return translated names. The patch is
/// tried after Naninovel setup and again on each scene load, until it succeeds.
/// </summary>
[BepInPlugin("com.torlator.replacename", "Replace Name", "1.0.0")]
public class ReplaceNamePlugin : NaninovelPlugin
{
    // === 在下面添加替换规则 ===
    // 格式：{ "原作者名", "替换后的名字" }
    // 示例：{ "原名字", "汉化名字" },
    internal static readonly Dictionary<string, string> ReplaceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {{ "由綺・よみ", "由绮·读美" }, { "男子生徒", "男生" }, { "男子生徒１", "男生１" }, { "男子一同", "男生们" }, { "画面の女の子", "画面中的女孩" }, { "委員長", "委员长" }, { "女子生徒", "女生" }, { "女子生徒１", "女生１" }, { "女子生徒２", "女生２" }, { "櫂", "櫂" }, { "櫂の父", "櫂的父亲" }, { "kiuy*", "kiuy*" }, { "琴途", "琴途" }, { "三毛猫", "三毛猫" }, { "見回りの先生", "巡查的老师" }, { "おばあちゃん", "奶奶" }, { "女の子", "女孩" }, { "少女", "少女" }, { "店員", "店员" }, { "よみ", "读美" }, { "由綺", "由绮" }, { "みんな", "大家" }, { "佑斗", "佑斗" }, { "琴途・櫂", "琴途·櫂" }, { "スタッフ", "工作人员" }, { "男の子", "男孩" }, { "おっちゃん", "大叔" }, { "櫂・由綺", "櫂·由绮" }, { "美術部員2", "美术部员2" }, { "景花の母", "景花的母亲" }, { "美術部員たち", "美术部员们" }, { "kai", "kai" }, { "オタク２", "宅男２" }, { "櫂・オタク", "櫂·宅男" }, { "羽衣", "羽衣" }, { "物理教師", "物理老师" }, { "由綺・琴途", "由绮·琴途" }, { "クラスメイト", "同学" }, { "景花", "景花" }, { "オタク１＆２", "宅男１＆２" }, { "美術部員1", "美术部员1" }, { "女性", "女性" }, { "オタク１", "宅男１" }};
    // === 以上是替换规则 ===
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static ReplaceNamePlugin Instance;

    private HarmonyLib.Harmony harmony;
    private bool patched;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        harmony = new HarmonyLib.Harmony("com.torlator.replacename");

        StartCoroutine(WaitNaninovelThenPatch(TryPatch));
        // Each scene load starts another attempt; once patched is set, those attempts return at
        // once.
        SceneManager.sceneLoaded += (_, __) =>
        {
            StartCoroutine(WaitNaninovelThenPatch(TryPatch));
        };

        Log.LogInfo("Replace Name loaded.");
    }

    private static string ApplyReplace(string currentName)
    {
        string rep;
        // The whole name must match a key, ignoring case. Names not in the map, and a character
        // with no name at all (null), pass through unchanged.
        return currentName != null && ReplaceMap.TryGetValue(currentName, out rep) ? rep : currentName;
    }
    /// <summary>
    /// A blank characterId leaves the result as it is. Otherwise the returned name is passed
    /// through the name map.
    /// </summary>
    public static void Postfix_GetAuthorName(string characterId, ref string __result)
    {
        if (string.IsNullOrWhiteSpace(characterId)) return;
        __result = ApplyReplace(__result);
    }

    private void TryPatch()
    {
        // The flag is set once the patch is in, so a failed patch is retried on the next scene load.
        if (patched) return;

        try
        {
            // The method is looked up by name alone, so the patch applies to whichever
            // GetAuthorName overload AccessTools resolves.
            MethodInfo m = AccessTools.Method(
                typeof(CharacterManager),
                "GetAuthorName");

            if (m != null)
            {
                harmony.Patch(m,
                    postfix: new HarmonyMethod(typeof(ReplaceNamePlugin), nameof(Postfix_GetAuthorName)));
                patched = true;
            }
            else
                Log.LogWarning("CharacterManager.GetAuthorName not found.");
        }
        catch (Exception ex)
        {
            Log.LogWarning("Author name patch failed: " + ex.Message);
        }
    }
}

[BepInPlugin("com.torlator.textsniffer", "Text Sniffer Test", "1.0.0")]
public class TextSnifferPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        var harmony = new HarmonyLib.Harmony("com.torlator.textsniffer");
        // With no argument, Harmony scans this assembly for [HarmonyPatch] classes, which brings
        // the top-level text patch below into effect.
        harmony.PatchAll();
    }
}

/// <summary>
/// Rewrites strings assigned to TMP_Text.text. The setter is found by type name at runtime, and a
/// replacement happens only when the whole value equals a key, ignoring case; rich-text tags inside
/// a key must match exactly.
/// </summary>
[HarmonyPatch]
public static class Patch_TMP_Text_set_text
{
    // === 在下面添加替换规则 ===
    // 格式：{ "原游戏内文本", "替换后的文本" }
    // 示例：{ "原文本", "汉化文本" },
    internal static readonly Dictionary<string, string> ReplaceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {{ "Everything", "所有文本" }, { "Read Only", "仅限已读文本" }, { "Full Screen", "全屏模式（拉伸窗口）" }, { "Full Screen Window", "全屏模式" }, { "Windowed", "窗口模式" }, { "セーブデータを消しますか？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>DELETE SAVE DATA?</size></mspace></font></color>", "要删除存档吗？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>DELETE SAVE DATA?</size></mspace></font></color>" }, { "セーブデータを上書きしますか？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>OVERWRITE SAVE DATA?</size></mspace></font></color>", "要覆盖存档吗？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>OVERWRITE SAVE DATA?</size></mspace></font></color>" }, { "ゲームを終了しますか？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>EXIT THE GAME?</size></mspace></font></color>", "要退出游戏吗？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>EXIT THE GAME?</size></mspace></font></color>" }, { "タイトルに戻りますか？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>BACK TO THE TITLE?</size></mspace></font></color>", "要返回标题吗？<br><color=#888888><font=\"CormorantSC-Regular SDF\"><mspace=20pix><size=15>BACK TO THE TITLE?</size></mspace></font></color>" }};
    // === 以上是替换规则 ===

    static MethodBase TargetMethod()
        => AccessTools.PropertySetter(AccessTools.TypeByName("TMPro.TMP_Text"), "text");

    static void Prefix(ref string value)
    {
        // Null and empty strings are left as they are before the lookup.
        if (string.IsNullOrEmpty(value)) return;

        string replacement;
        // The replacement goes through the ref parameter, so the setter stores the translated
        // string in place of the original.
        if (ReplaceMap.TryGetValue(value, out replacement))
        {
            value = replacement;
        }
    }
}

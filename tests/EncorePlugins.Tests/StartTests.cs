/*
 * Checks that the chainloader started every BepInPlugin type in the plugin assembly, by reading
 * the log captured at start and the live objects. It expects each plugin's loading line, exactly
 * one live instance of each plugin, its own start line, Harmony patch owners, and fields that
 * Awake fills, and it expects no exception in the log.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Xunit;

public class StartTests
{
    [Fact]
    public void ChainloaderStartsEveryPluginOfTheDll()
    {
        var start = TestGame.StartOutput;
        var pluginTypes = typeof(NaninovelFontSwap).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))).ToList();
        // The count is fixed at nine, so adding or removing a plugin class means updating it.
        Assert.Equal(9, pluginTypes.Count);
        foreach (var type in pluginTypes)
        {
            Assert.Single(UnityEngine.Resources.FindObjectsOfTypeAll(type));
            Assert.Contains("Loading [" + type.GetCustomAttribute<BepInPlugin>().Name + " ", start);
        }

        // Each Awake leaves its mark: a start log line, a patch under its id, or its hook and folders.
        Assert.Contains("Auto voice index aliases installed: 2", start);
        Assert.Contains("Dialogue/backlog continuation-line indent hook installed.", start);
        Assert.Contains("Replace Name loaded.", start);
        Assert.Contains("SD and portrait RenderTexture cleanup installed.", start);
        Assert.DoesNotContain("Exception", start);
        // Collects the owner IDs of every Harmony patch, so each patching plugin can be found by
        // its ID.
        var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToList();
        Assert.Contains("com.torlator.nanifontswap", owners);
        Assert.Contains("com.torlator.textsniffer", owners);
        Assert.NotNull(Private.Get(typeof(ReplaceImagePlugin), Private.Plugin<ReplaceImagePlugin>(), "resolvedRoot"));
        Assert.NotNull(Private.Get(typeof(NaninovelScriptDumper), Private.Plugin<NaninovelScriptDumper>(), "replaceRoot"));
        // The detour field is static, so null is passed as the target.
        Assert.NotNull(Private.Get(typeof(WindowTitleHookPlugin), null, "_setWindowTextDetour"));
    }
}

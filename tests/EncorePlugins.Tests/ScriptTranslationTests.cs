/*
 * Checks that a played script's lines are swapped for translated ones that are read from
 * BepInEx/plugins/trans. Script lines take the form "text|#id|", and the id ties each line to its
 * translation. The first two facts play scripts through the host and read its "print" lines. The
 * rest call EncoreScriptFiles.Resolve, EncoreScriptFiles.MergeTextMap and
 * EncoreGameVersion.TryDetect directly, and the last resets the detected edition before it ends.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>A loaded script's text is swapped for its translation, by game edition.</summary>
public class ScriptTranslationTests
{
    /// <summary>
    /// Only needed to delete the alias file afterwards: every test shares this folder.
    /// </summary>
    private static readonly string Trans = Path.Combine(TestGame.Plugins, "trans");

    [Fact]
    public void LoadedScriptsShowTheirTranslation()
    {
        // Only t1 has a translation, given twice: in the common folder and in the base folder.
        TestGame.Write("Scripts/Scenario/tl.nani", "first|#t1|\nsecond|#t2|\n");
        TestGame.Write("BepInEx/plugins/trans/Scenario/tl.nani", "COMMON first|#t1|\n");
        TestGame.Write("BepInEx/plugins/trans/base/Scenario/tl.nani", "BASE first|#t1|\n");
        // The replay script lives under Scenario/Replay, but its translation sits in Scenario with
        // no Replay folder; the external script's translation sits at the root of trans.
        TestGame.Write("Scripts/Scenario/Replay/rp.nani", "replay|#r1|\n");
        TestGame.Write("BepInEx/plugins/trans/Scenario/rp.nani", "REPLAY|#r1|\n");
        TestGame.Write("ExternalScripts/ext.nani", "external|#e1|\n");
        TestGame.Write("BepInEx/plugins/trans/ext.nani", "EXTERNAL|#e1|\n");
        TestGame.Write("Scripts/Scenario/untranslated.nani", "own text|#u1|\n");

        var output = TestGame.Run("play Scenario/tl", "play Scenario/Replay/rp", "play ext", "play Scenario/untranslated");

        // The test game has no scenario4_0024_1 script: the base edition, whose folder comes first.
        Assert.Contains("print BASE first [", output);
        // t2 has no translated entry, so the line keeps the game's own text.
        Assert.Contains("print second [", output);
        Assert.Contains("print REPLAY [", output);
        Assert.Contains("print EXTERNAL [", output);
        Assert.Contains("print own text [", output);
    }

    [Fact]
    public void BadAliasFileLogsTheScriptAndKeepsItsText()
    {
        TestGame.Write("Scripts/Scenario/aliased.nani", "base text|#b1|\n");
        // The translation uses a different ID, z9, and the alias row has only two columns, a form
        // MergeTextMap rejects below.
        TestGame.Write("BepInEx/plugins/trans/Scenario/aliased.nani", "translated|#z9|\n");
        TestGame.Write("BepInEx/plugins/trans/base_text_id_aliases.tsv", "Scenario/aliased\tb1\n");
        try
        {
            var output = TestGame.Run("play Scenario/aliased");

            // The warning starts with the script name, and the failure leaves the script's own
            // text in place.
            Assert.Contains("[Warning:Naninovel Script Dump and Replace] Scenario/aliased | Invalid base text ID alias: Scenario/aliased\tb1\n", output);
            Assert.Contains("print base text [", output);
        }
        finally
        {
            // Deleted in the finally so that later tests never read this bad alias file.
            File.Delete(Path.Combine(Trans, "base_text_id_aliases.tsv"));
        }
    }

    [Fact]
    public void ResolveRules()
    {
        var root = Path.Combine(TestGame.Dir, "resolve");
        var baseRoot = Path.Combine(root, "base");
        // a exists in both the root and the base folder; y exists only in the root.
        TestGame.Write("resolve/Scenario/a.nani", "");
        TestGame.Write("resolve/base/Scenario/a.nani", "");
        TestGame.Write("resolve/Scenario/y.nani", "");

        // With the flag false the base folder's copy wins; with it true, below, the root copy is
        // used even though a base copy exists.
        Assert.Equal(Path.Combine(baseRoot, "Scenario", "a.nani"), EncoreScriptFiles.Resolve(root, baseRoot, "Scenario/a", false));
        // A leading slash, a backslash and the .nani extension are all accepted in the name.
        Assert.Equal(Path.Combine(root, "Scenario", "a.nani"), EncoreScriptFiles.Resolve(root, baseRoot, "/Scenario\\a.nani", true));
        // Replay/y and Scenario/Replay/y both resolve to Scenario/y.nani, as the replay
        // translation above did.
        Assert.Equal(Path.Combine(root, "Scenario", "y.nani"), EncoreScriptFiles.Resolve(root, baseRoot, "Replay/y", true));
        Assert.Equal(Path.Combine(root, "Scenario", "y.nani"), EncoreScriptFiles.Resolve(root, baseRoot, "Scenario/Replay/y", false));
        // A parent segment, a dot segment, a drive root and an empty name all give null.
        foreach (var escaping in new[] { "../resolve/Scenario/a", "Scenario/./a", "C:/Scenario/a", "" })
            Assert.Null(EncoreScriptFiles.Resolve(root, baseRoot, escaping, false));
    }

    [Fact]
    public void MergeTextMapRules()
    {
        var original = new Dictionary<string, string> { ["b1"] = "base one", ["b2"] = "base two" };
        var translated = new Dictionary<string, string> { ["b2"] = "trans two", ["z9"] = "trans nine" };
        var aliases = Path.Combine(TestGame.Dir, "aliases.tsv");
        // The first row, starting with #, is skipped; the Scenario/x row maps base ID b1 to
        // translated ID z9; the row for another script is not checked, even though q is in neither
        // map.
        File.WriteAllText(aliases, "# script\tbase\ttranslation\nScenario/x\tb1\tz9\nScenario/other\tq\tq\n");

        var merged = EncoreScriptFiles.MergeTextMap(original, translated, aliases, "Scenario/x", false);
        // b1 gets z9's text through the alias, while b2 matches by its own ID.
        Assert.Equal("trans nine", merged["b1"]);
        Assert.Equal("trans two", merged["b2"]);
        // The plus edition keeps the translated IDs as they stand and reads no alias file.
        Assert.Equal("base one", EncoreScriptFiles.MergeTextMap(original, translated, aliases, "Scenario/x", true)["b1"]);

        // A row with only two columns throws.
        File.WriteAllText(aliases, "Scenario/x\tb1\n");
        Assert.Throws<InvalidDataException>(() => EncoreScriptFiles.MergeTextMap(original, translated, aliases, "Scenario/x", false));
        // A row whose base ID is not among the original IDs throws.
        File.WriteAllText(aliases, "Scenario/x\tmissing\tz9\n");
        Assert.Throws<InvalidDataException>(() => EncoreScriptFiles.MergeTextMap(original, translated, aliases, "Scenario/x", false));
    }

    [Fact]
    public void EditionIsDetectedFromTheGameScripts()
    {
        var scripts = Path.Combine(TestGame.Dir, "Scripts");
        // IsDetected is a non-public static property; setting it to false makes TryDetect run its
        // check again.
        var detected = typeof(EncoreGameVersion).GetProperty("IsDetected", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        detected.SetValue(null, false);
        try
        {
            // No scripts yet: detection waits for a later call.
            Directory.Move(scripts, scripts + ".away");
            // With the Scripts folder moved away, detection fails and reports false.
            Assert.False(EncoreGameVersion.TryDetect());
            Directory.Move(scripts + ".away", scripts);
            // The presence of scenario4_0024_1 is what marks the plus edition.
            TestGame.Write("Scripts/Scenario/scenario4_0024_1.nani", "");
            Assert.True(EncoreGameVersion.TryDetect());
            Assert.True(EncoreGameVersion.IsPlus);
        }
        finally
        {
            // The file is removed and detection run again, so later tests see the base edition;
            // the assertion after the finally checks this.
            File.Delete(Path.Combine(scripts, "Scenario", "scenario4_0024_1.nani"));
            detected.SetValue(null, false);
            EncoreGameVersion.TryDetect();
        }
        Assert.False(EncoreGameVersion.IsPlus);
    }
}

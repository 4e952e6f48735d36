/*
 * Exercises the plugin that removes a stale SD001 overlay and stale portraits after a load or
 * reset. Most tests drive the host through TestGame.Run and read its printed "actor" and
 * "rendertexture" state lines. The rest use Private to set or read the live plugin's
 * blockUnexpectedSd, loadGeneration and blockedCleanupCoroutine fields, or to call its static
 * helpers directly. All of them share the one plugin instance and the scripts written below, so a
 * fact that needs a clean game begins with "reset".
 */
using System.Linq;
using Naninovel;
using UnityEngine;
using Xunit;

/// <summary>A stale SD001 overlay and stale portraits are cleaned up after a load or reset.</summary>
public class SDOverlayTests
{
    /// <summary>
    /// Fetched once from the chainloader's manager object, so every write through Private changes
    /// the same plugin that the scenario tests run against.
    /// </summary>
    private static readonly SDOverlayStateCleanupPlugin Plugin = Private.Plugin<SDOverlayStateCleanupPlugin>();

    static SDOverlayTests()
    {
        // A shows SD001 as a background with id SD001 and puts up Yuki; B leaves SD alone; C hides
        // SD001; D hides every actor.
        TestGame.Write("Scripts/Scenario/A.nani", "@back SD001_Happy id:SD001\n@char Yuki.Smile\nYuki: in A\n");
        TestGame.Write("Scripts/Scenario/B.nani", "; no SD here\nYuki: in B\n");
        TestGame.Write("Scripts/Scenario/C.nani", "@hide SD001\nYuki: in C\n");
        TestGame.Write("Scripts/Scenario/D.nani", "@hideAll\nYuki: in D\n");
    }

    [Fact]
    public void LoadedSaveWithoutSdRemovesItAndBlocksItsLateReturn()
    {
        // Confirms that A really renders SD, so its later absence comes from the cleanup and not
        // from a script that never showed it.
        Assert.Contains("rendertexture SD SD001_Happy\n", TestGame.Run("reset", "play Scenario/A", "state"));

        // The save is made in C, where SD is hidden, and A shows SD again before the load; the
        // five frames give the cleanup time to run.
        var output = TestGame.Run("play Scenario/C", "save sd1", "play Scenario/A", "load sd1", "frames 5", "state");
        Assert.DoesNotContain("actor Backgrounds SD001", output);
        Assert.Contains("rendertexture SD empty\n", output);
        Assert.Contains("rendertexture Yuki Smile\n", output);

        // After that load a direct attempt to create SD001 is refused with a warning, and three
        // more frames still show no SD actor.
        output = TestGame.Run("actor SD001 SD001_Happy");
        Assert.Contains("[Warning:SD Overlay State Cleanup] Blocked unexpected late SD actor recreation: actor=SD001", output);
        Assert.DoesNotContain("actor Backgrounds SD001", TestGame.Run("frames 3", "state"));
    }

    [Fact]
    public void SavedSdIsStaleOnlyWhenTheLoadJumpsToAScriptThatDoesNotShowIt()
    {
        // A shows SD and B keeps it, so the save made in B still carries SD.
        TestGame.Run("reset", "play Scenario/A", "play Scenario/B", "save sd2");

        // The same save gives opposite results: it loses SD when A was played before the load and
        // keeps it when B was.
        Assert.DoesNotContain("actor Backgrounds SD001", TestGame.Run("play Scenario/A", "load sd2", "frames 3", "state"));
        Assert.Contains("actor Backgrounds SD001", TestGame.Run("play Scenario/B", "load sd2", "frames 3", "state"));
    }

    [Fact]
    public void PortraitsOfHiddenCharactersAreClearedOnLoadAndAllOnReset()
    {
        // D hides all actors before the save, and A brings Yuki back before the load.
        TestGame.Run("reset", "play Scenario/A", "play Scenario/D", "save sd3", "play Scenario/A");

        Assert.Contains("rendertexture Yuki empty\n", TestGame.Run("load sd3", "frames 3", "state"));
        // Reset removes every actor and empties every render texture, whether or not a hide came
        // first.
        var output = TestGame.Run("play Scenario/A", "reset", "state");
        Assert.DoesNotContain("actor ", output);
        Assert.All(output.Split('\n').Where(l => l.StartsWith("rendertexture")), l => Assert.EndsWith(" empty", l));
    }

    /// <summary>
    /// Each row gives a command, the flag before it runs and the flag after: showing SD001 by id
    /// clears it, any hide that covers SD001 sets it, and the last three rows leave it false.
    /// </summary>
    [Theory]
    [InlineData("@back SD001_Happy id:SD001", true, false)]
    [InlineData("@back id:SD001 visible:true", true, false)]
    [InlineData("@back SD001_Happy id:SD001 visible:false", false, true)]
    [InlineData("@hide Yuki,SD001", false, true)]
    [InlineData("@hideAll", false, true)]
    [InlineData("@hide Yuki", false, false)]
    [InlineData("@back id:SD001", false, false)]
    [InlineData("@back SD001_Happy", false, false)]
    public void ScriptCommandsDecideWhetherSdIsBlocked(string command, bool blockedBefore, bool blockedAfter)
    {
        // A script of its own for each command, since a loaded script is kept.
        var script = "Scenario/cmd" + (uint)command.GetHashCode();
        // The file goes under Scripts/, but "play" takes the name without that prefix.
        TestGame.Write("Scripts/" + script + ".nani", command + "\n");
        Private.Set(typeof(SDOverlayStateCleanupPlugin), Plugin, "blockUnexpectedSd", blockedBefore);

        TestGame.Run("play " + script);

        Assert.Equal(blockedAfter, Private.Get(typeof(SDOverlayStateCleanupPlugin), Plugin, "blockUnexpectedSd"));
    }

    /// <summary>
    /// Each row gives a command spot and a target spot, each as a line and an inline index; the
    /// line is compared first and the inline index only on equal lines, so 5,0 is after 4,9.
    /// </summary>
    [Theory]
    [InlineData(3, 0, 4, 0, true)]
    [InlineData(4, 1, 4, 1, true)]
    [InlineData(4, 2, 4, 1, false)]
    [InlineData(5, 0, 4, 9, false)]
    [InlineData(-1, 0, 4, 0, false)]
    public void CommandSpotIsAtOrBeforeTarget(int line, int inline, int targetLine, int targetInline, bool expected)
    {
        // A line of -1 selects PlaybackSpot.Invalid, which is never at or before anything.
        var spot = line < 0 ? PlaybackSpot.Invalid : new PlaybackSpot("Scenario/A", line, inline);
        // The two spots name different scripts, yet the first two rows still expect true.
        Assert.Equal(expected, Private.Call(typeof(SDOverlayStateCleanupPlugin), null, "IsAtOrBefore", spot, new PlaybackSpot("Scenario/B", targetLine, targetInline)));
    }

    [Fact]
    public void SweepCleansOnCheckpointFramesAndEndsForANewerLoad()
    {
        // Over frames 0 to 119 the checkpoints are frame 0 and then each power of two, plus the
        // last frame, 119.
        var checkpoints = Enumerable.Range(0, 120).Where(f => (bool)Private.Call(typeof(SDOverlayStateCleanupPlugin), null, "IsCleanupCheckpoint", f));
        Assert.Equal(new[] { 0, 1, 2, 4, 8, 16, 32, 64, 119 }, checkpoints);

        Private.Set(typeof(SDOverlayStateCleanupPlugin), Plugin, "blockUnexpectedSd", true);
        Private.Call(typeof(SDOverlayStateCleanupPlugin), Plugin, "StartBlockedCleanupSweep", "test");
        // Raising the generation stands for a newer load starting while this sweep is still
        // running.
        var generation = (int)Private.Get(typeof(SDOverlayStateCleanupPlugin), Plugin, "loadGeneration");
        Private.Set(typeof(SDOverlayStateCleanupPlugin), Plugin, "loadGeneration", generation + 1);

        FrameLoop.RunFrame();
        FrameLoop.RunFrame();

        // Two frames are enough for the sweep to see the newer generation, stop and clear its
        // coroutine field.
        Assert.Null(Private.Get(typeof(SDOverlayStateCleanupPlugin), Plugin, "blockedCleanupCoroutine"));
    }
}

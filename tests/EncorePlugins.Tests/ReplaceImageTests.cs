/*
 * The tests drive ReplaceImagePlugin through TestGame, which writes game files, runs text commands
 * and returns their output lines, and through Private, which reaches the plugin's private members
 * by name. Replacement is detected by size: the shipped images asserted here are smaller (4x3),
 * while the replacement images under trans/img give 8x6, 10x7 and 9x9, and a replaced video shows
 * up as a URL source.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

/// <summary>Actor and avatar textures and video players are replaced from trans/img.</summary>
public class ReplaceImageTests
{
    /// <summary>
    /// One plugin instance is shared by every test in the class, so private state such as
    /// pendingVideoSwaps carries over from one test to the next.
    /// </summary>
    private static readonly ReplaceImagePlugin Plugin = Private.Plugin<ReplaceImagePlugin>();

    [Fact]
    public void ActorAvatarAndVideoAreReplaced()
    {
        TestGame.Write("Scripts/Scenario/img.nani", "@back Classroom\n@char Yuki.Smile\nYuki: Hello|#c1|\n@back Opening id:Movie\n");

        // The ten frames let the plugin finish work it does on later frames before the state
        // command lists each actor and avatar.
        var output = TestGame.Run("play Scenario/img", "frames 10", "state");

        Assert.Contains("actor Backgrounds MainBackground Classroom visible=True texture=8x6\n", output);
        Assert.Contains("actor Characters Yuki Smile visible=True texture=10x7\n", output);
        Assert.Contains("avatar Yuki 9x9\n", output);
        Assert.Contains("[Info   :Replace Image] Replaced video player url: ", output);
        var url = "file:///" + Path.Combine(TestGame.Plugins, "trans", "img", "Opening.mp4");
        Assert.Contains("actor Backgrounds Movie Opening visible=True video source=Url clip=none url=" + url + "\n", output);
    }

    [Fact]
    public void ActorThatExistedBeforeSubscribingIsReplacedToo()
    {
        TestGame.Png("Resources/Backgrounds/Early/Classroom.png", 4, 3);
        // Unsubscribed, as before the plugin's deferred start, the actor is added unseen.
        Private.Call(typeof(ReplaceImagePlugin), Plugin, "OnDestroy");
        TestGame.Run("actor Early");
        // Resubscribing has to find actors that are already present, because the earlier actor
        // command ran while the plugin was not listening.
        Private.Call(typeof(ReplaceImagePlugin), Plugin, "SubscribeActorManagers");

        // The 4x3 image under Early comes out 8x6, the same size as Classroom under MainBackground
        // above, so the replacement is matched by the name Classroom and not by the actor's
        // folder.
        Assert.Contains("actor Backgrounds Early Classroom visible=True texture=8x6\n", TestGame.Run("actor Early Classroom", "state"));
    }

    [Fact]
    public void LoadedNameComesBeforePathBaseName()
    {
        var map = new Dictionary<string, string> { ["FromPath"] = "path.png", ["FromName"] = "name.png" };
        // The arguments are the map, the resource path, the loaded object's name, two out slots
        // for the found file and the matched key, and a label; "FromName.asset" drops its
        // extension and matches before the path's base name is tried.
        var args = new object[] { map, "Backgrounds/X/FromPath", "FromName.asset", null, null, "image" };
        Assert.True((bool)Private.Call(typeof(ReplaceImagePlugin), Plugin, "TryFindByName", args));
        Assert.Equal("name.png", args[3]);

        args = new object[] { map, "Backgrounds/X/FromPath", "Unknown", null, null, "image" };
        // "Unknown" is not in the map, so the lookup falls back to the path's base name, and
        // args[4] reports the key "FromPath".
        Assert.True((bool)Private.Call(typeof(ReplaceImagePlugin), Plugin, "TryFindByName", args));
        Assert.Equal("FromPath", args[4]);
    }

    [Fact]
    public void VideoSwapExpiresWhenNoPlayerHoldsTheClip()
    {
        // This player holds no clip, so no player holds the queued Opening clip.
        new GameObject("Other").AddComponent<VideoPlayer>();
        var pending = (System.Collections.IList)Private.Get(typeof(ReplaceImagePlugin), Plugin, "pendingVideoSwaps");
        Private.Call(typeof(ReplaceImagePlugin), Plugin, "TryQueueVideoSwap", "Backgrounds/Late/Opening", new VideoClip { name = "Opening" });
        Assert.Single(pending);

        // Seventy frames advance stub time by about 1.17 seconds, which is enough for the
        // unmatched swap to be dropped.
        TestGame.Run("frames 70");

        Assert.Empty(pending);
    }

    [Fact]
    public void TextureIsReplacedOncePerInstance()
    {
        var texture = new Texture2D(4, 3) { name = "Classroom" };
        Private.Call(typeof(ReplaceImagePlugin), Plugin, "TryReplaceTextureOnLoad", "Backgrounds/MainBackground/Classroom", texture);
        Assert.Equal(8, texture.width);

        // The game reloads the same instance with its own image: it is not overwritten again.
        texture.LoadImage(File.ReadAllBytes(Path.Combine(TestGame.Dir, "Resources/Backgrounds/MainBackground/Classroom.png")), false);
        Private.Call(typeof(ReplaceImagePlugin), Plugin, "TryReplaceTextureOnLoad", "Backgrounds/MainBackground/Classroom", texture);
        Assert.Equal(4, texture.width);
    }
}
